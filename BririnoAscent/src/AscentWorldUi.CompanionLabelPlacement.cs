/*
 * Chooses an on-screen position for one companion status label per call. It tries four stages in
 * order: keep the lane remembered for this label; search every lane plus side offsets and fine
 * adjustments; hand off from the remembered lane when the origin moved; and finally scan a grid of
 * five columns by seventeen lanes. Each candidate is judged by clearance queries written as local
 * functions over one shared record: Capture fills it from the method's locals, an evaluator
 * answers, and Release copies the changed snapshots and counters back for the next query. The
 * first stage that finds a clear point sets anchoredPosition and may store its lane in
 * companionLaneHistory. A non-rescue label that fits nowhere is hidden, and every outcome ends in
 * TraceCompanionPlacementDecision.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// A point lies within the reservations when the label's 4-padded panel and its 8-padded
        /// reservation both fit inside the search bounds, edges included.
        /// </summary>
        private static bool CompanionWithinReservations(Vector2 point, Vector2 size, Rect bounds,
            out Rect panel, out Rect reserved)
        {
            // The panel is the label rect grown by 4 on every side and the reservation is grown by
            // 8, both centred on point. With size (100, 20) at point (0, 0), the panel spans x
            // -54..54, y -14..14 and the reservation spans x -58..58, y -18..18, so bounds must
            // reach at least that far for the result to be true.
            panel = new Rect(point - size * 0.5f - Vector2.one * 4f, size + Vector2.one * 8f);
            reserved = new Rect(point - size * 0.5f - Vector2.one * 8f, size + Vector2.one * 16f);
            // Only the reservation is compared with bounds. The panel is handed back through the
            // out parameter, and every call in this method discards both rects.
            return reserved.xMin >= bounds.xMin && reserved.xMax <= bounds.xMax
                && reserved.yMin >= bounds.yMin && reserved.yMax <= bounds.yMax;
        }

        /// <summary>
        /// camera feeds only the history record and the query record. When camera is null, no
        /// history is read or stored, no decision trace is produced and fresh fine is skipped, so
        /// only the grid stage can place the label.
        /// </summary>
        private void PlaceCompanionLabel(Text label, Camera camera)
        {
            // Emptied on entry, before any clearance query runs, so the queries for this label
            // start from an empty placedCompanionBoundsSnapshot rather than from what an earlier
            // label's placement left in it.
            placedCompanionBoundsSnapshot.Clear();
            Vector2 size = label.rectTransform.sizeDelta;
            // Rescue labels take a reduced path: there is no actor lookup and so no lane history,
            // no subtitle or guide reservation and no decision trace. The development force flags
            // are ignored, and a rescue label that fits nowhere stays where it is instead of being
            // hidden.
            bool rescue = rescueLabels.Contains(label);
            // The locals from here to candidateGeometryMismatches are the state every clearance
            // query shares, and they must exist before the first query runs. Of these, only
            // targetActive and snapshotFixedHud steer placement directly. The rest feed the
            // evaluators behind the queries or the origin snapshot trace.
            bool snapshotFixedHud = false;
            CompanionEndpointEnvelopeSnapshot endpointSnapshot = default;
            bool originSnapshotRequested = false;
            bool candidateGeometryCaptured = false;
            CompanionCandidateGeometry candidateGeometry = default;
            bool targetCaptured = false;
            bool targetActive = false;
            Rect targetBounds = default;
            int snapshotCornerReads = 0;
            bool originSnapshotStarted = false;
            int originDeferredCandidates = 0;
            bool freshSnapshotSearch = false;
            // The counters from fixedHudQueries onward start at zero on every call and are
            // assigned only in Release. The origin handoff stage copies several of them so its
            // trace can print what that stage alone added.
            int fixedHudQueries = 0;
            int fixedHudMismatches = 0;
            int legacyCornerReads = 0;
            int targetQueries = 0;
            int targetMismatches = 0;
            int targetSnapshotReads = 0;
            int targetLegacyReads = 0;
            int placedStatusQueries = 0;
            int placedStatusReads = 0;
            int placedStatusOriginalReads = 0;
            int placedStatusMismatches = 0;
            int endpointSnapshotMismatches = 0;
            int candidatePanelQueries = 0;
            int candidateReservedQueries = 0;
            int candidateGeometryMismatches = 0;
            // The search area comes from overlayRoot.rect. The second argument is true only for
            // non-rescue labels on non-mobile platforms, and this one bounds value is passed to
            // every lane point, reservation test and clearance query below.
            Rect bounds = CompanionStatusSearchBounds(
                overlayRoot.rect,
                !rescue && !Application.isMobilePlatform);
            // Whatever anchored position the label holds on entry is the anchor every lane point
            // is built from. It is also stored in the history record, so the next frame can
            // measure how far the origin travelled.
            Vector2 origin = label.rectTransform.anchoredPosition;
            Rect subtitleBounds = default;
            // Subtitle space is reserved only when the avoidance switch is on, the label is not a
            // rescue label and TryHudRect produces a rect. When reserveSubtitle is false,
            // subtitleBounds keeps its default and is still passed along with the flag.
            bool reserveSubtitle = CompanionSubtitleAvoidanceEnabled && !rescue
                && TryHudRect(audioSubtitle.rectTransform, out subtitleBounds, 8f);
            Rect guideBounds = default;
            // The combat guide is reserved under the same rule, without the subtitle feature
            // switch. reserveGuide also decides whether guide endpoints can be protected in the
            // fine, handoff and fresh stages.
            bool reserveGuide = !rescue && TryHudRect(fullCombatGuideHud, out guideBounds, 8f);
            // placed gates every later stage, so the first stage that sets it wins. remember
            // decides at the end whether the chosen lane is written to companionLaneHistory or the
            // label's entry is removed.
            bool placed = false;
            bool remember = false;

            Transform actor = null;
            // The owning actor is found by scanning companionStatusLabels for the entry whose
            // value is this label, and the first match wins. If none matches, or the stable
            // placement switch is off, actor stays null and the label has no history this frame.
            if (!rescue && CompanionStablePlacementEnabled)
            {
                foreach (KeyValuePair<Transform, Text> assignment
                    in companionStatusLabels)
                {
                    if (assignment.Value == label)
                    {
                        actor = assignment.Key;
                        break;
                    }
                }
            }

            // ownerMarker gates all use of history. Without an actor and a camera, or with either
            // development force flag set, no record is built or read, fresh fine is skipped, and
            // any stored entry for this label is removed at the end.
            bool ownerMarker =
                actor != null && camera != null
                && !DevelopmentForceCompanionPlacementBlocked
                && !DevelopmentForceCompanionHorizontalFallback;
            // current records this frame's conditions for the lane guards to compare against the
            // previous record. Its Lane, Horizontal and Vertical stay zero here and are filled in
            // by whichever stage places the label. camera.GetInstanceID is reached only when
            // ownerMarker is true, which already requires a camera.
            CompanionLaneHistory current = ownerMarker
                ? new CompanionLaneHistory
                {
                    Actor = actor,
                    Frame = Time.frameCount,
                    Room = game.Wave,
                    Camera = camera.GetInstanceID(),
                    Screen = new Vector2Int(Screen.width, Screen.height),
                    Bounds = bounds,
                    Safe = safeRoot.rect,
                    PixelRect = camera.pixelRect,
                    Scale = EncounterCanvasScale,
                    Language = GameLocalization.Current,
                    Copy = label.text,
                    Size = size,
                    FontSize = label.fontSize,
                    Origin = origin
                }
                : default;
            // previous stays default unless ownerMarker is true and the label has a stored record.
            // Everything below checks hasHistory before trusting previous's contents.
            CompanionLaneHistory previous = default;
            bool hasHistory = ownerMarker
                && companionLaneHistory.TryGetValue(label, out previous);
            // decisionRequested enables the extra classifier checks and the Debug.Log traces. It
            // is off for rescue labels and when there is no camera. The traces that print
            // actor.GetInstanceID lie on paths that also need hasHistory or ownerMarker, and both
            // imply a non-null actor.
            bool decisionRequested = (companionDecisionTrace
                    || developmentOriginPlacementFixture) && !rescue
                && camera != null;
            // These two flags are set only near the end, once the final position is known. Capture
            // reads them, so the closing decision trace can report whether a merged or origin-fine
            // history was followed into a clear spot.
            bool mergedFollowCurrentClear = false;
            bool originFollowCurrentClear = false;
            // Column -1 marks that nothing is placed yet, and the Previous fields fall back to -1
            // and zeros without history. ClassifierMatched starts true and each diagnostic check
            // ANDs into it, so one disagreement anywhere in the call leaves it false.
            CompanionPlacementDecision decision = new CompanionPlacementDecision
            {
                Column = -1,
                PreviousFrame = hasHistory ? previous.Frame : -1,
                PreviousLane = hasHistory ? previous.Lane : 0,
                PreviousHorizontal = hasHistory ? previous.Horizontal : 0f,
                PreviousVertical = hasHistory ? previous.Vertical : 0f,
                ClassifierMatched = true
            };

            // This block is diagnostic and never moves the label. Its queries still pass through
            // Capture and Release, so any snapshot or counter they change is what the placement
            // queries that follow start from.
            if (decisionRequested)
            {
                // The reason history cannot be used is chosen in priority order: feature switch
                // off, then no owner marker, then no stored record. Only when all three pass does
                // DescribeCompanionHistoryBreak compare previous with current.
                decision.HistoryBreak = !CompanionStablePlacementEnabled
                    ? CompanionHistoryBreak.Disabled
                    : !ownerMarker
                        ? CompanionHistoryBreak.Unavailable
                        : !hasHistory
                            ? CompanionHistoryBreak.MissingHistory
                            : DescribeCompanionHistoryBreak(previous, current);

                // The origin point is lane 0 with no horizontal or vertical offset. It is the same
                // point the grid stage tries first in column 0.
                Vector2 originPoint = CompanionLanePoint(
                    origin, size, bounds, 0, 0f, 0f);
                decision.OriginBlocks = CompanionCandidateBlocking(
                    originPoint, size, label, actor, bounds, origin,
                    subtitleBounds, reserveSubtitle, guideBounds, reserveGuide,
                    rescue);
                // a == b == c groups as (a == b) == c. The blocking classifier counts a point as
                // clear when it returns None, and the match holds when that agrees with
                // CompanionStatusPointClear. Both clear or both blocked keep it true; a
                // disagreement makes it false.
                decision.ClassifierMatched = decision.OriginBlocks
                        == CompanionCandidateBlocks.None
                    == CompanionStatusPointClear(
                        originPoint, size, label, actor, bounds, origin,
                        subtitleBounds, reserveSubtitle, guideBounds,
                        reserveGuide, rescue);

                // When the break was caused by origin movement, the remembered lane, side and
                // vertical offsets are re-tested around the new origin. This shows whether keeping
                // them would still have been clear, next to how far the origin travelled.
                if (decision.HistoryBreak == CompanionHistoryBreak.Origin)
                {
                    Vector2 releasedLanePoint = CompanionLanePoint(
                        origin, size, bounds, previous.Lane,
                        previous.Horizontal, previous.Vertical);
                    decision.OriginReleasedLaneChecked = true;
                    decision.OriginTravel = Vector2.Distance(
                        previous.Origin, current.Origin);
                    decision.OriginReleasedLaneBlocks = CompanionCandidateBlocking(
                        releasedLanePoint, size, label, actor, bounds, origin,
                        subtitleBounds, reserveSubtitle, guideBounds, reserveGuide,
                        rescue);
                    decision.OriginReleasedLaneClear =
                        CompanionStatusPointClear(
                            releasedLanePoint, size, label, actor, bounds,
                            origin, subtitleBounds, reserveSubtitle,
                            guideBounds, reserveGuide, rescue);
                    decision.ClassifierMatched &= decision.OriginReleasedLaneBlocks
                        == CompanionCandidateBlocks.None
                        == decision.OriginReleasedLaneClear;
                    // With a null camera, RectTransformUtility.WorldToScreenPoint returns the
                    // world point's x and y. The lane point is first taken through
                    // safeRoot.TransformPoint as a point local to safeRoot.
                    decision.OriginReleasedLanePosition =
                        RectTransformUtility.WorldToScreenPoint(
                            null, safeRoot.TransformPoint(releasedLanePoint));
                }
            }

            // First stage: when a record exists and CompanionLaneCanFollow accepts the change from
            // previous to current, the label tries to stay on its remembered lane with its
            // remembered side and vertical offsets.
            if (hasHistory && CompanionLaneCanFollow(previous, current))
            {
                // preferred is the remembered placement rebuilt around the current origin. It is
                // the reference handed to the nearest search and the point every distance in this
                // stage's traces is measured from.
                Vector2 preferred = CompanionLanePoint(
                    origin, size, bounds, previous.Lane, previous.Horizontal,
                    previous.Vertical);
                if (decisionRequested)
                {
                    decision.PreferredChecked = true;
                    decision.PreferredBlocks = CompanionCandidateBlocking(
                        preferred, size, label, actor, bounds, origin,
                        subtitleBounds, reserveSubtitle, guideBounds, reserveGuide,
                        rescue);
                    decision.ClassifierMatched &= decision.PreferredBlocks
                            == CompanionCandidateBlocks.None
                        == CompanionStatusPointClear(
                            preferred, size, label, actor, bounds, origin,
                            subtitleBounds, reserveSubtitle, guideBounds,
                            reserveGuide, rescue);
                }

                // If the remembered point is still clear, it is reused unchanged and marked
                // Reused, and placed stops every later stage.
                if (CompanionStatusPointClear(
                    preferred, size, label, actor, bounds, origin,
                    subtitleBounds, reserveSubtitle, guideBounds,
                    reserveGuide, rescue))
                {
                    label.rectTransform.anchoredPosition = preferred;
                    placed = true;
                    remember = true;
                    // The history keeps the previous offsets instead of recomputing them. A label
                    // whose guard keeps accepting and whose point stays clear therefore holds the
                    // same lane frame after frame.
                    current.Lane = previous.Lane;
                    current.Horizontal = previous.Horizontal;
                    current.Vertical = previous.Vertical;
                    current.Reused = true;
                    decision.Retained = true;
                    decision.Column = 0;
                    decision.Lane = previous.Lane;
                    decision.Horizontal = previous.Horizontal;
                }
                else if (CompanionNearestLaneEnabled)
                {
                    // The fixed HUD snapshot is captured here, and the reads it used are measured
                    // as the change in companionFixedHudCornerReads: 10 before and 18 after gives
                    // snapshotCornerReads 8. snapshotFixedHud then stops the fresh fine stage from
                    // capturing a second time.
                    int fixedHudQuerySnapshot = companionFixedHudCornerReads;
                    CaptureCompanionFixedHudSnapshot();
                    snapshotFixedHud = true;
                    snapshotCornerReads =
                        companionFixedHudCornerReads - fixedHudQuerySnapshot;
                    CompanionNearestLaneSearch nearestSearch =
                        new CompanionNearestLaneSearch(preferred);
                    // Lanes are visited as 0, 1, -1, 2, -2 … 8, -8, seventeen in all. Attempt 5
                    // gives (6/2)*1 = 3 and attempt 6 gives (7/2)*-1 = -3. All seventeen are
                    // tested even after one is found clear.
                    for (int attempt = 0; attempt < 17; attempt++)
                    {
                        int candidateLane = attempt == 0
                            ? 0
                            : ((attempt + 1) / 2)
                                * (attempt % 2 == 1 ? 1 : -1);
                        // These lane points carry no side or vertical offset, so the remembered
                        // Horizontal and Vertical play no part in this pass.
                        Vector2 candidate = CompanionLanePoint(
                            origin, size, bounds, candidateLane, 0f, 0f);
                        if (CompanionStatusPointClear(
                            candidate, size, label, actor, bounds, origin,
                            subtitleBounds, reserveSubtitle, guideBounds,
                            reserveGuide, rescue))
                            nearestSearch.Consider(
                                candidate, candidateLane, 0f, 0f);
                    }
                    // VerticalDistance and VerticalPosition describe the lane-only result, before
                    // the side and fine passes can replace it.
                    if (decisionRequested && nearestSearch.Found)
                    {
                        decision.VerticalDistance = Vector2.Distance(
                            nearestSearch.Selected, preferred);
                        decision.VerticalPosition =
                            RectTransformUtility.WorldToScreenPoint(
                                null, safeRoot.TransformPoint(
                                    nearestSearch.Selected));
                    }

                    // Side candidates are tried only after some lane was already clear. They stay
                    // on the remembered lane, shifted by the four CompanionSideCandidate offsets,
                    // and compete in the same search as the lane points.
                    if (CompanionSideEscapeEnabled && nearestSearch.Found)
                    {
                        decision.SideChecked = true;
                        for (int attempt = 0; attempt < 4; attempt++)
                        {
                            float horizontal = CompanionSideCandidate(
                                size, attempt);
                            Vector2 candidate = CompanionLanePoint(
                                origin, size, bounds, previous.Lane,
                                horizontal, 0f);
                            if (CompanionStatusPointClear(
                                candidate, size, label, actor, bounds, origin,
                                subtitleBounds, reserveSubtitle, guideBounds,
                                reserveGuide, rescue))
                                nearestSearch.Consider(
                                    candidate, previous.Lane, horizontal, 0f);
                        }
                    }

                    // Fine stage: it starts from the coarse winner and may adjust it. If no lane
                    // or side point was clear, this stage leaves the label unplaced and the origin
                    // handoff or the grid takes over.
                    if (nearestSearch.Found)
                    {
                        // coarseSelected is the baseline that the endpoint rejection traces
                        // compare the final selection against.
                        Vector2 coarseSelected = nearestSearch.Selected;
                        // An endpoint kind is protected only when the coarse winner's reservation
                        // fits the bounds and that endpoint is already clear there. Fine
                        // candidates must then keep it clear, so a fine adjustment cannot give up
                        // a clearance the coarse point had. Text also needs a target or a
                        // subtitle. targetActive is read after the text query's Release, so it
                        // reflects what that query found.
                        bool preserveTextEndpoints = CompanionFinePlacementEnabled
                            && CompanionWithinReservations(
                                coarseSelected, size, bounds, out _, out _)
                            && CompanionTextEndpointClear(
                                coarseSelected, size, label, actor)
                            && (targetActive || reserveSubtitle);
                        int textEndpointRejected = 0;
                        // Fixed HUD protection needs only the reservation fit and a clear coarse
                        // point.
                        bool preserveFixedEndpoints = CompanionFinePlacementEnabled
                            && CompanionWithinReservations(
                                coarseSelected, size, bounds, out _, out _)
                            && CompanionFixedEndpointClear(
                                coarseSelected, size, label, actor);
                        int fixedEndpointRejected = 0;
                        // Guide protection additionally needs the guide to be reserved for this
                        // label.
                        bool preserveGuideEndpoints = CompanionFinePlacementEnabled
                            && reserveGuide
                            && CompanionWithinReservations(
                                coarseSelected, size, bounds, out _, out _)
                            && CompanionGuideEndpointClear(
                                coarseSelected, size, label, actor);
                        int guideEndpointRejected = 0;
                        // Health bar protection applies only to non-rescue labels with the
                        // avoidance switch on and at least one enemy health bar recorded.
                        bool preserveHealthBarEndpoints =
                            CompanionFinePlacementEnabled
                            && !rescue && EnemyHealthBarAvoidanceEnabled
                            && enemyHealthBarBounds.Count > 0
                            && CompanionWithinReservations(
                                coarseSelected, size, bounds, out _, out _)
                            && CompanionHealthBarEndpointClear(
                                coarseSelected, size, label, actor);
                        int healthBarEndpointRejected = 0;
                        // Either companionLeaderOff or companionMainRouteOff turns off all four
                        // protections. Fine candidates are then judged only by the vertical limit
                        // and status clearance.
                        preserveTextEndpoints &= !companionLeaderOff
                            && !companionMainRouteOff;
                        preserveFixedEndpoints &= !companionLeaderOff
                            && !companionMainRouteOff;
                        preserveGuideEndpoints &= !companionLeaderOff
                            && !companionMainRouteOff;
                        preserveHealthBarEndpoints &= !companionLeaderOff
                            && !companionMainRouteOff;

                        // Each Kept helper returns true when its protection is off or the point is
                        // clear, and otherwise counts a rejection. Because the helpers sit at the
                        // end of && chains, a rejection is counted only for a candidate that
                        // already passed the limit and status clearance, and only under the first
                        // kind that fails.
                        bool TextEndpointKept(Vector2 point)
                        {
                            if (!preserveTextEndpoints
                                || CompanionTextEndpointClear(point, size, label,
                                    actor))
                                return true;
                            textEndpointRejected++;
                            return false;
                        }

                        bool FixedEndpointKept(Vector2 point)
                        {
                            if (!preserveFixedEndpoints
                                || CompanionFixedEndpointClear(point, size, label,
                                    actor))
                                return true;
                            fixedEndpointRejected++;
                            return false;
                        }

                        bool GuideEndpointKept(Vector2 point)
                        {
                            if (!preserveGuideEndpoints
                                || CompanionGuideEndpointClear(point, size, label,
                                    actor))
                                return true;
                            guideEndpointRejected++;
                            return false;
                        }

                        bool HealthBarEndpointKept(Vector2 point)
                        {
                            if (!preserveHealthBarEndpoints
                                || CompanionHealthBarEndpointClear(point, size, label,
                                    actor))
                                return true;
                            healthBarEndpointRejected++;
                            return false;
                        }

                        // fineSearch begins from the coarse search result, so the coarse winner
                        // competes with every fine candidate that follows.
                        CompanionNearestLaneSearch fineSearch = nearestSearch;
                        // Fine candidates are also evaluated when only a trace is requested, so
                        // the decision can report what fine placement would have chosen. The
                        // result becomes the placement only under CompanionFinePlacementEnabled,
                        // further down.
                        bool fineObservation = CompanionFinePlacementEnabled
                            || decisionRequested;
                        if (fineObservation)
                        {
                            // Four fine points, keyed 0 to 3, come from CompanionFinePoint using
                            // the coarse winner and preferred. vertical is the offset from the
                            // winning lane's point with no vertical shift. Lane point y 40 and
                            // candidate y 46 give 6, which is kept only if
                            // CompanionFineLimit(size) is at least 6.
                            for (int key = 0; key < 4; key++)
                            {
                                Vector2 candidate = CompanionFinePoint(
                                    nearestSearch.Selected, preferred, size,
                                    bounds, key);
                                float vertical = candidate.y
                                    - CompanionLanePoint(
                                        origin, size, bounds,
                                        nearestSearch.Lane,
                                        nearestSearch.Horizontal, 0f).y;
                                // Fine candidates keep the coarse winner's lane and side. Only the
                                // vertical offset is new, and it is what the history stores if
                                // this point wins.
                                if (Mathf.Abs(vertical)
                                        <= CompanionFineLimit(size)
                                    && CompanionStatusPointClear(candidate,
                                        size, label, actor, bounds,
                                        origin, subtitleBounds,
                                        reserveSubtitle, guideBounds,
                                        reserveGuide, rescue)
                                    && TextEndpointKept(candidate)
                                    && FixedEndpointKept(candidate)
                                    && GuideEndpointKept(candidate)
                                    && HealthBarEndpointKept(candidate))
                                    fineSearch.Consider(
                                        candidate, nearestSearch.Lane,
                                        nearestSearch.Horizontal, vertical);
                            }
                        }
                        // coarseFineSearch holds the result of the four fine points, so the
                        // refinement and its trace can tell whether refinement changed anything.
                        CompanionNearestLaneSearch coarseFineSearch =
                            fineSearch;
                        // Refinement also runs for traces alone. The refined result replaces
                        // fineSearch only when CompanionFineRefinementEnabled is set.
                        if (fineObservation
                            && (CompanionFineRefinementEnabled || decisionRequested))
                        {
                            // The refinement is seeded with the coarse winner, preferred and the
                            // fine winner. The loop asks it for at most four points while
                            // Available. Record reports whether each point was clear before the
                            // next Next call, so that order must be kept.
                            CompanionFineRefinement refinement = new CompanionFineRefinement(
                                nearestSearch.Selected, preferred, coarseFineSearch.Selected,
                                size, bounds);
                            CompanionNearestLaneSearch refinedFineSearch =
                                coarseFineSearch;
                            int refinementQueries = 0;
                            for (int key = 0; key < 4 && refinement.Available; key++)
                            {
                                Vector2 candidate = refinement.Next;
                                float vertical = candidate.y - CompanionLanePoint(
                                    origin, size, bounds, nearestSearch.Lane,
                                    nearestSearch.Horizontal, 0f).y;
                                // Refined points face the same tests as the fine points: the
                                // vertical limit measured from the winning lane's point, status
                                // clearance and every protected endpoint.
                                bool clear = Mathf.Abs(vertical) <= CompanionFineLimit(size)
                                    && CompanionStatusPointClear(candidate, size, label,
                                        actor, bounds, origin, subtitleBounds,
                                        reserveSubtitle, guideBounds, reserveGuide, rescue)
                                    && TextEndpointKept(candidate)
                                    && FixedEndpointKept(candidate)
                                    && GuideEndpointKept(candidate)
                                    && HealthBarEndpointKept(candidate);
                                refinementQueries++;
                                refinement.Record(candidate, clear);
                                if (clear)
                                    refinedFineSearch.Consider(candidate,
                                        nearestSearch.Lane,
                                        nearestSearch.Horizontal, vertical);
                            }
                            // The clamp trace runs only for companionDecisionTrace, not for the
                            // fixture flag that can also turn on decisionRequested.
                            if (companionDecisionTrace)
                                TraceCompanionRefinementClamp(
                                    refinement, actor, label, "nearest",
                                    refinementQueries);
                            // This is logged only when refinement changed the fine winner. The R
                            // format prints round-trip float values, so the two distances can be
                            // compared exactly.
                            if (decisionRequested && refinedFineSearch.Selected
                                != coarseFineSearch.Selected)
                                Debug.Log("[CompanionFineRefinementTrace] "
                                    + $"frame={Time.frameCount} "
                                    + $"actor={actor.GetInstanceID()} "
                                    + $"slot={label.GetInstanceID()} "
                                    + $"coarseDistance={Vector2.Distance(coarseFineSearch.Selected, preferred):R} "
                                    + $"refinedDistance={Vector2.Distance(refinedFineSearch.Selected, preferred):R} "
                                    + $"vertical={refinedFineSearch.Vertical:R} "
                                    + $"limit={CompanionFineLimit(size):R} "
                                    + $"queries={refinementQueries} "
                                    + $"candidateClear={CompanionStatusPointClear(refinedFineSearch.Selected, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} "
                                    + $"applied={CompanionFinePlacementEnabled && CompanionFineRefinementEnabled} "
                                    + "sameFrame=True smoothing=False "
                                    + "historyGuardChanged=False "
                                    + "reservationsChanged=False");
                            // Corner points share refinement's budget of four queries. If
                            // refinement used three, one corner point is tried; if it used four,
                            // none is. cornerBaselineSearch keeps the pre-corner result for the
                            // trace, and verticalQueries splits the total between the two kinds.
                            CompanionNearestLaneSearch cornerBaselineSearch =
                                refinedFineSearch;
                            int verticalQueries = refinementQueries;
                            if (CompanionSideEscapeEnabled)
                            {
                                for (int key = 0; key < 4
                                    && refinementQueries < 4; key++)
                                {
                                    // Each corner point returns its own horizontal and vertical
                                    // offsets. It is recorded on previous.Lane, the remembered
                                    // lane, not on the coarse winner's lane.
                                    Vector2 candidate = CompanionCornerPoint(
                                        origin, preferred, cornerBaselineSearch.Selected,
                                        size, bounds, previous.Lane, key,
                                        out float horizontal, out float vertical);
                                    refinementQueries++;
                                    if (Mathf.Abs(vertical) <= CompanionFineLimit(size)
                                        && CompanionStatusPointClear(candidate, size, label,
                                            actor, bounds, origin, subtitleBounds,
                                            reserveSubtitle, guideBounds, reserveGuide, rescue)
                                        && TextEndpointKept(candidate)
                                        && FixedEndpointKept(candidate)
                                        && GuideEndpointKept(candidate)
                                        && HealthBarEndpointKept(candidate))
                                        refinedFineSearch.Consider(candidate,
                                            previous.Lane, horizontal, vertical);
                                }
                            }
                            if (decisionRequested
                                && refinedFineSearch.Selected != cornerBaselineSearch.Selected)
                                Debug.Log("[CompanionCornerRefinementTrace] "
                                    + $"frame={Time.frameCount} "
                                    + $"actor={actor.GetInstanceID()} "
                                    + $"slot={label.GetInstanceID()} "
                                    + $"baselineDistance={Vector2.Distance(cornerBaselineSearch.Selected, preferred):R} "
                                    + $"cornerDistance={Vector2.Distance(refinedFineSearch.Selected, preferred):R} "
                                    + $"horizontal={refinedFineSearch.Horizontal:R} "
                                    + $"sideLimit={CompanionSideLimit(size):R} "
                                    + $"vertical={refinedFineSearch.Vertical:R} "
                                    + $"fineLimit={CompanionFineLimit(size):R} "
                                    + $"verticalQueries={verticalQueries} "
                                    + $"cornerQueries={refinementQueries - verticalQueries} "
                                    + $"totalQueries={refinementQueries} "
                                    + $"candidateClear={CompanionStatusPointClear(refinedFineSearch.Selected, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} "
                                    + $"applied={CompanionFinePlacementEnabled && CompanionFineRefinementEnabled} "
                                    + "sameFrame=True matchedHistory=True "
                                    + "originalBudget=4 "
                                    + "historyGuardChanged=False "
                                    + "reservationsChanged=False "
                                    + "smoothing=False");
                            // Without the refinement switch, fineSearch keeps only the four-point
                            // result, and the refinement and corner results serve the traces
                            // alone.
                            if (CompanionFineRefinementEnabled)
                                fineSearch = refinedFineSearch;
                        }
                        // The fine decision fields compare the coarse and fine winners by their
                        // distance to preferred. FineApplied is true only when fine placement is
                        // on and the fine winner differs from the coarse one.
                        if (decisionRequested)
                        {
                            decision.FineChecked = true;
                            decision.FineCloser = fineSearch.Selected
                                != nearestSearch.Selected;
                            decision.FineApplied = CompanionFinePlacementEnabled
                                && decision.FineCloser;
                            decision.FineBaselineDistance = Vector2.Distance(
                                nearestSearch.Selected, preferred);
                            decision.FineDistance = Vector2.Distance(
                                fineSearch.Selected, preferred);
                            decision.FinePosition =
                                RectTransformUtility.WorldToScreenPoint(
                                    null, safeRoot.TransformPoint(
                                        fineSearch.Selected));
                            // The fine winner also goes through the blocking classifier, so any
                            // disagreement between the two clearance paths at that point shows up
                            // in ClassifierMatched.
                            decision.FineBlocks = CompanionCandidateBlocking(
                                fineSearch.Selected, size, label, actor, bounds, origin,
                                subtitleBounds, reserveSubtitle, guideBounds, reserveGuide,
                                rescue);
                            decision.ClassifierMatched &= decision.FineBlocks
                                    == CompanionCandidateBlocks.None
                                == CompanionStatusPointClear(fineSearch.Selected,
                                    size, label, actor, bounds, origin,
                                    subtitleBounds, reserveSubtitle, guideBounds,
                                    reserveGuide, rescue);
                        }
                        // Only here does the fine result become the placement. With fine placement
                        // off, all of the fine and refinement work above only observed.
                        if (CompanionFinePlacementEnabled)
                        {
                            nearestSearch = fineSearch;
                        }
                        // Rejection traces run only when a protected endpoint actually turned a
                        // candidate away. Each one compares the coarse baseline with the final
                        // selection.
                        if (decisionRequested && textEndpointRejected > 0)
                            Debug.Log(
                                "[CompanionFineTextEndpointTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"rejected={textEndpointRejected} " +
                                $"baseline={coarseSelected:R} " +
                                $"selected={nearestSearch.Selected:R} " +
                                $"baselineClear={CompanionTextEndpointClear(coarseSelected, size, label, actor)} " +
                                $"selectedClear={CompanionTextEndpointClear(nearestSearch.Selected, size, label, actor)} " +
                                $"statusClear={CompanionStatusPointClear(nearestSearch.Selected, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                                $"scale={EncounterCanvasScale:R} " +
                                $"targetActive={targetActive} " +
                                $"subtitleActive={reserveSubtitle} " +
                                "nearPanelAllowed=True matchedHistory=True " +
                                "originalCandidates=True " +
                                "originalBudgets=True " +
                                "reservationsChanged=False " +
                                "endpointsUnchanged=True " +
                                "originGuardChanged=False " +
                                "smoothing=False combatSafetyCertified=False");
                        if (decisionRequested
                            && fixedEndpointRejected > 0)
                            TraceCompanionFixedEndpointRejections(
                                coarseSelected, nearestSearch.Selected,
                                fixedEndpointRejected, false,
                                nearestSearch.Lane, label, size);
                        if (decisionRequested
                            && guideEndpointRejected > 0)
                            TraceCompanionGuideEndpointRejections(
                                coarseSelected, nearestSearch.Selected,
                                guideEndpointRejected, false,
                                nearestSearch.Lane, label, size);
                        if (decisionRequested
                            && healthBarEndpointRejected > 0)
                            TraceCompanionHealthBarEndpointRejections(
                                coarseSelected, nearestSearch.Selected,
                                healthBarEndpointRejected, false,
                                nearestSearch.Lane, label, size);
                        // The nearest stage stores the final lane, side and vertical offsets in
                        // current, so next frame's preferred point is rebuilt from these same
                        // values.
                        label.rectTransform.anchoredPosition = nearestSearch.Selected;
                        placed = true;
                        remember = true;
                        current.Lane = nearestSearch.Lane;
                        current.Horizontal = nearestSearch.Horizontal;
                        current.Vertical = nearestSearch.Vertical;
                        decision.Nearest = true;
                        decision.Column = 0;
                        decision.Lane = nearestSearch.Lane;
                        decision.Horizontal = nearestSearch.Horizontal;
                        // A non-zero horizontal offset means a side or corner candidate won.
                        decision.SideSelected =
                            nearestSearch.Horizontal != 0f;
                        if (decisionRequested && decision.SideSelected)
                        {
                            decision.SideBlocks =
                                CompanionCandidateBlocking(
                                    nearestSearch.Selected, size, label,
                                    actor, bounds, origin, subtitleBounds,
                                    reserveSubtitle, guideBounds,
                                    reserveGuide, rescue);
                            decision.ClassifierMatched &=
                                decision.SideBlocks
                                        == CompanionCandidateBlocks.None
                                    == CompanionStatusPointClear(
                                        nearestSearch.Selected, size, label,
                                        actor, bounds, origin,
                                        subtitleBounds, reserveSubtitle,
                                        guideBounds, reserveGuide, rescue);
                        }
                        // NearestDistance is the chosen point's distance to preferred, and
                        // LegacyDistance is the distance of the search's FirstClear point. The
                        // trace can then compare the chosen point with the first clear point
                        // found.
                        decision.NearestDistance = Vector2.Distance(
                            nearestSearch.Selected, preferred);
                        decision.LegacyDistance = Vector2.Distance(
                            nearestSearch.FirstClear, preferred);
                    }
                }
            }

            // Second stage, reached when the first left the label unplaced. With history and the
            // handoff switch on, one of three guards must accept the change from previous to
            // current: the plain guard, the side guard or the fine guard, the last two each behind
            // their own switch.
            if (!placed && hasHistory && CompanionOriginHandoffEnabled
                && (CompanionLaneCanHandoff(previous, current)
                    || (CompanionSideHandoffEnabled
                        && CompanionLaneCanSideHandoff(previous, current))
                    || (CompanionFineHandoffEnabled
                        && CompanionLaneCanFineHandoff(previous, current))))
            {
                // own rebuilds the remembered lane, side and vertical offsets around the new
                // origin, with the same call that produced preferred in the first stage.
                Vector2 own = CompanionLanePoint(
                    origin, size, bounds, previous.Lane,
                    previous.Horizontal, previous.Vertical);
                // If own is clear, it is used as it is and marked as an origin handoff.
                if (CompanionStatusPointClear(
                    own, size, label, actor, bounds, origin,
                    subtitleBounds, reserveSubtitle, guideBounds,
                    reserveGuide, rescue))
                {
                    label.rectTransform.anchoredPosition = own;
                    placed = true;
                    remember = true;
                    current.Lane = previous.Lane;
                    current.Horizontal = previous.Horizontal;
                    current.Vertical = previous.Vertical;
                    decision.OriginHandoff = true;
                    decision.Column = 0;
                    decision.Lane = previous.Lane;
                    decision.Horizontal = previous.Horizontal;
                }
                else if (CompanionOriginFineReselectionEnabled)
                {
                    Vector2 handoffOwn = own;
                    // These copies let the origin snapshot trace report only what this stage's
                    // queries added. For example, fixedHudQueries at 5 here and 9 afterwards is
                    // logged as 4.
                    int fixedQuerySnapshot = fixedHudQueries;
                    int fixedMismatchSnapshot = fixedHudMismatches;
                    int targetQuerySnapshot = targetQueries;
                    int targetMismatchSnapshot = targetMismatches;
                    int legacyFixedSnapshot = legacyCornerReads;
                    int legacyTargetSnapshot = targetLegacyReads;
                    // The cursor is built from the new origin and the remembered offsets. Its
                    // Point, Vertical and Queries are read after the search to describe what it
                    // selected.
                    CompanionOriginFineCursor cursor = new CompanionOriginFineCursor(
                        origin, size, bounds, previous.Lane, previous.Horizontal,
                        previous.Vertical);
                    bool foundFineCandidate = false;
                    bool endpointChecksPrepared = false;
                    bool preserveHandoffTextEndpoints = false;
                    bool preserveHandoffFixedEndpoints = false;
                    bool preserveHandoffGuideEndpoints = false;
                    bool preserveHandoffHealthBarEndpoints = false;
                    int originTextRejected = 0;
                    int originFixedRejected = 0;
                    int originGuideRejected = 0;
                    int originHealthRejected = 0;
                    // TrySaturatedNext is called only after TryNext returns false, because ||
                    // stops at the first true. Both calls write into the same cursorCandidate.
                    while (cursor.TryNext(out Vector2 cursorCandidate)
                        || cursor.TrySaturatedNext(out cursorCandidate))
                    {
                        // Candidates outside the cursor's own limit are skipped before any
                        // clearance query is spent on them.
                        if (!cursor.WithinLimit(cursorCandidate)) continue;
                        // This is set before the clearance query, so Capture passes
                        // originSnapshotRequested as true to this query and to every later one.
                        // Nothing in the method resets it, and Release does not copy it back.
                        originSnapshotRequested = true;
                        if (!CompanionStatusPointClear(cursorCandidate, size, label, actor,
                            bounds, origin, subtitleBounds, reserveSubtitle, guideBounds,
                            reserveGuide, rescue)) continue;
                        // Endpoint protection is decided once, at the first candidate that passes
                        // status clearance, and from the blocked own point rather than from any
                        // candidate. If no candidate ever clears, these endpoint queries are never
                        // made.
                        if (!endpointChecksPrepared)
                        {
                            endpointChecksPrepared = true;
                            // As in the fine stage, text protection also needs a target or a
                            // subtitle. targetActive is read after the text query has written its
                            // state back.
                            preserveHandoffTextEndpoints = CompanionWithinReservations(
                                    handoffOwn, size, bounds, out _, out _)
                                && CompanionTextEndpointClear(handoffOwn, size, label, actor)
                                && (targetActive || reserveSubtitle);
                            preserveHandoffFixedEndpoints = CompanionWithinReservations(
                                    handoffOwn, size, bounds, out _, out _)
                                && CompanionFixedEndpointClear(handoffOwn, size, label, actor);
                            preserveHandoffGuideEndpoints = reserveGuide
                                && CompanionWithinReservations(
                                    handoffOwn, size, bounds, out _, out _)
                                && CompanionGuideEndpointClear(handoffOwn, size, label, actor);
                            preserveHandoffHealthBarEndpoints = !rescue
                                && EnemyHealthBarAvoidanceEnabled
                                && enemyHealthBarBounds.Count > 0
                                && CompanionWithinReservations(
                                    handoffOwn, size, bounds, out _, out _)
                                && CompanionHealthBarEndpointClear(handoffOwn, size, label, actor);
                            // As in the fine stage, either off flag removes every protection.
                            preserveHandoffTextEndpoints &= !companionLeaderOff
                                && !companionMainRouteOff;
                            preserveHandoffFixedEndpoints &= !companionLeaderOff
                                && !companionMainRouteOff;
                            preserveHandoffGuideEndpoints &= !companionLeaderOff
                                && !companionMainRouteOff;
                            preserveHandoffHealthBarEndpoints &= !companionLeaderOff
                                && !companionMainRouteOff;
                        }
                        // Checks run in the order text, fixed HUD, guide, health bar. A candidate
                        // rejected by one check is counted under that kind only before the loop
                        // moves on.
                        if (preserveHandoffTextEndpoints
                            && !CompanionTextEndpointClear(cursorCandidate, size, label,
                                actor))
                        {
                            originTextRejected++;
                            continue;
                        }
                        if (preserveHandoffFixedEndpoints
                            && !CompanionFixedEndpointClear(cursorCandidate, size, label,
                                actor))
                        {
                            originFixedRejected++;
                            continue;
                        }
                        if (preserveHandoffGuideEndpoints
                            && !CompanionGuideEndpointClear(cursorCandidate, size, label,
                                actor))
                        {
                            originGuideRejected++;
                            continue;
                        }
                        if (preserveHandoffHealthBarEndpoints
                            && !CompanionHealthBarEndpointClear(cursorCandidate, size, label,
                                actor))
                        {
                            originHealthRejected++;
                            continue;
                        }
                        // Select records this candidate in the cursor, and the loop stops at the
                        // first acceptable one.
                        cursor.Select(cursorCandidate);
                        foundFineCandidate = true;
                        break;
                    }
                    // coarseOwn, coarseVertical and coarseQueries capture the cursor before
                    // refinement, so the traces can show what refinement changed.
                    Vector2 coarseOwn = cursor.Point;
                    float coarseVertical = cursor.Vertical;
                    int coarseQueries = cursor.Queries;
                    bool fallbackTextEndpoints = false;
                    bool fallbackFixedEndpoints = false;
                    bool fallbackGuideEndpoints = false;
                    bool fallbackHealthBarEndpoints = false;
                    int fallbackClearanceRejected = 0;
                    int fallbackTextRejected = 0;
                    int fallbackFixedRejected = 0;
                    int fallbackGuideRejected = 0;
                    int fallbackHealthRejected = 0;
                    // In the saturated fallback, with fewer than four queries used, the feature
                    // switch on and the coarse reservation fitting, the selected point can add
                    // protections of its own. Any endpoint it keeps clear must then stay clear
                    // through refinement.
                    if (foundFineCandidate && cursor.SaturatedFallback
                        && cursor.Queries < 4
                        && CompanionOriginFirstSafeEndpointsEnabled
                        && !companionLeaderOff && !companionMainRouteOff
                        && CompanionWithinReservations(
                            coarseOwn, size, bounds, out _, out _))
                    {
                        // These are judged at coarseOwn, with the same per-kind conditions the own
                        // point faced. The reservation fit was already checked once in the
                        // condition above.
                        bool selectedTextEndpoints = (targetActive || reserveSubtitle)
                            && CompanionTextEndpointClear(
                                coarseOwn, size, label, actor);
                        bool selectedFixedEndpoints = CompanionFixedEndpointClear(
                            coarseOwn, size, label, actor);
                        bool selectedGuideEndpoints = reserveGuide
                            && CompanionGuideEndpointClear(
                                coarseOwn, size, label, actor);
                        bool selectedHealthBarEndpoints = !rescue
                            && EnemyHealthBarAvoidanceEnabled
                            && enemyHealthBarBounds.Count > 0
                            && CompanionHealthBarEndpointClear(
                                coarseOwn, size, label, actor);
                        // The fallback flags mark only protections this step newly added. A kind
                        // already protected from the own point reports false here, even if the
                        // coarse point also keeps it clear.
                        fallbackTextEndpoints = !preserveHandoffTextEndpoints
                            && selectedTextEndpoints;
                        fallbackFixedEndpoints = !preserveHandoffFixedEndpoints
                            && selectedFixedEndpoints;
                        fallbackGuideEndpoints = !preserveHandoffGuideEndpoints
                            && selectedGuideEndpoints;
                        fallbackHealthBarEndpoints = !preserveHandoffHealthBarEndpoints
                            && selectedHealthBarEndpoints;
                        // |= only adds protections; one already decided from the own point is
                        // never removed.
                        preserveHandoffTextEndpoints |= selectedTextEndpoints;
                        preserveHandoffFixedEndpoints |= selectedFixedEndpoints;
                        preserveHandoffGuideEndpoints |= selectedGuideEndpoints;
                        preserveHandoffHealthBarEndpoints |= selectedHealthBarEndpoints;
                    }
                    // Refinement runs only after a candidate was selected. The cursor decides how
                    // many points it offers, and RecordRefinement feeds each result back to it.
                    if (foundFineCandidate && CompanionOriginSaturatedRefinementEnabled)
                    {
                        while (cursor.TryRefinementNext(out Vector2 refinedCandidate))
                        {
                            bool refinedClear = CompanionStatusPointClear(
                                refinedCandidate, size, label, actor,
                                bounds, origin, subtitleBounds, reserveSubtitle,
                                guideBounds, reserveGuide, rescue);
                            // A blocked candidate counts as a panel rejection. Once refinedClear
                            // is false the later endpoint checks are skipped, so each candidate
                            // adds to at most one counter.
                            if (!refinedClear) fallbackClearanceRejected++;
                            if (refinedClear && preserveHandoffTextEndpoints
                                && !CompanionTextEndpointClear(
                                    refinedCandidate, size, label, actor))
                            {
                                refinedClear = false;
                                fallbackTextRejected++;
                            }
                            if (refinedClear && preserveHandoffFixedEndpoints
                                && !CompanionFixedEndpointClear(
                                    refinedCandidate, size, label, actor))
                            {
                                refinedClear = false;
                                fallbackFixedRejected++;
                            }
                            if (refinedClear && preserveHandoffGuideEndpoints
                                && !CompanionGuideEndpointClear(
                                    refinedCandidate, size, label, actor))
                            {
                                refinedClear = false;
                                fallbackGuideRejected++;
                            }
                            if (refinedClear && preserveHandoffHealthBarEndpoints
                                && !CompanionHealthBarEndpointClear(
                                    refinedCandidate, size, label, actor))
                            {
                                refinedClear = false;
                                fallbackHealthRejected++;
                            }
                            cursor.RecordRefinement(refinedCandidate, refinedClear);
                        }
                    }
                    // These values are read after refinement. With refinement off, nothing touches
                    // the cursor in between, so they equal coarseOwn, coarseVertical and
                    // coarseQueries.
                    Vector2 fineOwn = cursor.Point;
                    float fineVertical = cursor.Vertical;
                    int queries = cursor.Queries;
                    // The two saturated-fallback traces print only in that mode, and each endpoint
                    // trace prints only when its kind rejected a candidate. The reselection and
                    // snapshot traces print on every traced pass through this stage, whether a
                    // candidate was found or not.
                    if (decisionRequested)
                    {
                        if (cursor.SaturatedFallback)
                            Debug.Log(
                                "[CompanionOriginFirstSafeEndpointTrace] "
                                + $"frame={Time.frameCount} "
                                + $"actor={actor.GetInstanceID()} "
                                + $"slot={label.GetInstanceID()} "
                                + $"selected={foundFineCandidate} "
                                + $"enabled={CompanionOriginFirstSafeEndpointsEnabled} "
                                + $"coarseTextProtected={fallbackTextEndpoints} "
                                + $"coarseFixedProtected={fallbackFixedEndpoints} "
                                + $"coarseGuideProtected={fallbackGuideEndpoints} "
                                + $"coarseHealthProtected={fallbackHealthBarEndpoints} "
                                + $"panelRejected={fallbackClearanceRejected} "
                                + $"textRejected={fallbackTextRejected} "
                                + $"fixedRejected={fallbackFixedRejected} "
                                + $"guideRejected={fallbackGuideRejected} "
                                + $"healthRejected={fallbackHealthRejected} "
                                + $"coarseQueries={coarseQueries} "
                                + $"refinementQueries={cursor.RefinementQueries} "
                                + $"queries={queries} "
                                + "maxQueries=4 "
                                + $"targetActive={targetActive} "
                                + $"subtitleActive={reserveSubtitle} "
                                + "nearPanelAllowed=True "
                                + "currentReservations=True "
                                + "historyGuardChanged=False "
                                + "reservationsChanged=False "
                                + "smoothing=False "
                                + "sourceWitnessOnly=True "
                                + "naturalCombatCertified=False "
                                + "performanceBenchmark=False");
                        if (cursor.SaturatedFallback)
                            Debug.Log(
                                "[CompanionOriginSaturatedRefinementTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"selected={foundFineCandidate} " +
                                $"coarseQueries={coarseQueries} " +
                                $"refinementQueries={cursor.RefinementQueries} " +
                                $"queries={queries} " +
                                "maxQueries=4 " +
                                $"enabled={CompanionOriginSaturatedRefinementEnabled} " +
                                $"coarseVertical={coarseVertical:R} " +
                                $"vertical={fineVertical:R} " +
                                $"coarseMove={Vector2.Distance(handoffOwn, coarseOwn):R} " +
                                $"selectedMove={Vector2.Distance(handoffOwn, fineOwn):R} " +
                                $"improved={Vector2.Distance(handoffOwn, fineOwn) < Vector2.Distance(handoffOwn, coarseOwn)} " +
                                $"candidateClear={foundFineCandidate} " +
                                "saturatedFallback=True originalQueries=0 " +
                                "sameLaneAndSide=True sameFrame=True " +
                                "currentReservations=True originalHandoffGuard=True " +
                                "historyGuardChanged=False " +
                                "reservationsChanged=False " +
                                "smoothing=False " +
                                "naturalCombatCertified=False " +
                                "performanceBenchmark=False");
                        if (originHealthRejected > 0)
                            Debug.Log(
                                "[CompanionOriginHealthBarEndpointTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"rejected={originHealthRejected} " +
                                $"queries={queries} " +
                                $"selected={foundFineCandidate} " +
                                $"baselineClear={CompanionHealthBarEndpointClear(handoffOwn, size, label, actor)} " +
                                $"selectedClear={foundFineCandidate && CompanionHealthBarEndpointClear(fineOwn, size, label, actor)} " +
                                $"statusClear={foundFineCandidate && CompanionStatusPointClear(fineOwn, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                                $"lane={previous.Lane} " +
                                $"horizontal={previous.Horizontal:R} " +
                                $"scale={EncounterCanvasScale:R} " +
                                $"healthBarCount={enemyHealthBarBounds.Count} " +
                                $"overlayActive={overlayRoot != null && overlayRoot.gameObject.activeInHierarchy} " +
                                "originalHealthBarPadding=8 " +
                                "originalHandoffGuard=True " +
                                $"originalCandidates={!cursor.SaturatedFallback} " +
                                $"saturatedFallback={cursor.SaturatedFallback} " +
                                "maxQueries=4 " +
                                "nearPanelAllowed=True fallbackUnchanged=True " +
                                "reservationsChanged=False endpointsUnchanged=True " +
                                "historyGuardChanged=False smoothing=False " +
                                "combatSafetyCertified=False " +
                                "performanceBenchmark=False");
                        if (originGuideRejected > 0)
                            Debug.Log(
                                "[CompanionOriginGuideEndpointTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"rejected={originGuideRejected} " +
                                $"queries={queries} " +
                                $"selected={foundFineCandidate} " +
                                $"baselineClear={CompanionGuideEndpointClear(handoffOwn, size, label, actor)} " +
                                $"selectedClear={foundFineCandidate && CompanionGuideEndpointClear(fineOwn, size, label, actor)} " +
                                $"statusClear={foundFineCandidate && CompanionStatusPointClear(fineOwn, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                                $"lane={previous.Lane} " +
                                $"horizontal={previous.Horizontal:R} " +
                                $"scale={EncounterCanvasScale:R} " +
                                $"guideActive={reserveGuide} " +
                                "originalGuidePadding=8 " +
                                "originalHandoffGuard=True " +
                                $"originalCandidates={!cursor.SaturatedFallback} " +
                                $"saturatedFallback={cursor.SaturatedFallback} " +
                                "maxQueries=4 " +
                                "nearPanelAllowed=True fallbackUnchanged=True " +
                                "reservationsChanged=False endpointsUnchanged=True " +
                                "historyGuardChanged=False smoothing=False " +
                                "combatSafetyCertified=False " +
                                "performanceBenchmark=False");
                        if (originTextRejected > 0)
                            Debug.Log(
                                "[CompanionOriginTextEndpointTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"rejected={originTextRejected} " +
                                $"queries={queries} " +
                                $"selected={foundFineCandidate} " +
                                $"baselineClear={CompanionTextEndpointClear(handoffOwn, size, label, actor)} " +
                                $"selectedClear={foundFineCandidate && CompanionTextEndpointClear(fineOwn, size, label, actor)} " +
                                $"statusClear={foundFineCandidate && CompanionStatusPointClear(fineOwn, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                                $"lane={previous.Lane} " +
                                $"horizontal={previous.Horizontal:R} " +
                                $"scale={EncounterCanvasScale:R} " +
                                $"targetActive={targetActive} " +
                                $"subtitleActive={reserveSubtitle} " +
                                "originalHandoffGuard=True " +
                                $"originalCandidates={!cursor.SaturatedFallback} " +
                                $"saturatedFallback={cursor.SaturatedFallback} " +
                                "maxQueries=4 " +
                                "nearPanelAllowed=True fallbackUnchanged=True " +
                                "reservationsChanged=False " +
                                "endpointsUnchanged=True " +
                                "historyGuardChanged=False " +
                                "smoothing=False " +
                                "combatSafetyCertified=False " +
                                "performanceBenchmark=False");
                        if (originFixedRejected > 0)
                            Debug.Log(
                                "[CompanionOriginFixedEndpointTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"rejected={originFixedRejected} " +
                                $"queries={queries} " +
                                $"selected={foundFineCandidate} " +
                                $"baselineClear={CompanionFixedEndpointClear(handoffOwn, size, label, actor)} " +
                                $"selectedClear={foundFineCandidate && CompanionFixedEndpointClear(fineOwn, size, label, actor)} " +
                                $"statusClear={foundFineCandidate && CompanionStatusPointClear(fineOwn, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                                $"lane={previous.Lane} " +
                                $"horizontal={previous.Horizontal:R} " +
                                $"scale={EncounterCanvasScale:R} " +
                                $"fixedHudCount={companionFixedHudSnapshot.Count} " +
                                "originalHandoffGuard=True " +
                                $"originalCandidates={!cursor.SaturatedFallback} " +
                                $"saturatedFallback={cursor.SaturatedFallback} " +
                                "maxQueries=4 " +
                                "nearPanelAllowed=True fallbackUnchanged=True " +
                                "reservationsChanged=False " +
                                "endpointsUnchanged=True " +
                                "historyGuardChanged=False " +
                                "smoothing=False " +
                                "combatSafetyCertified=False " +
                                "performanceBenchmark=False");
                        // travelLimit is printed as the smaller of 24 and half the label height:
                        // 12 for a 24-high label, 24 for a 60-high one. It is printed for the
                        // trace only and decides nothing here.
                        Debug.Log(
                            "[CompanionOriginFineReselectionTrace] " +
                            $"frame={Time.frameCount} " +
                            $"actor={actor.GetInstanceID()} " +
                            $"slot={label.GetInstanceID()} " +
                            $"queries={queries} " +
                            "maxQueries=4 " +
                            $"selected={foundFineCandidate} " +
                            $"lane={previous.Lane} " +
                            $"horizontal={previous.Horizontal:R} " +
                            $"sideLimit={CompanionSideLimit(size):R} " +
                            $"previousVertical={previous.Vertical:R} " +
                            $"vertical={fineVertical:R} " +
                            $"fineLimit={CompanionFineLimit(size):R} " +
                            $"travel={Vector2.Distance(previous.Origin, current.Origin):R} " +
                            $"travelLimit={Mathf.Min(24f, current.Size.y * 0.5f):R} " +
                            $"endpointMove={Vector2.Distance(handoffOwn, fineOwn):R} " +
                            $"candidateClear={foundFineCandidate && CompanionStatusPointClear(fineOwn, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                            "sameFrame=True freshSelection=True " +
                            "originalHandoffGuard=True historyGuardChanged=False " +
                            "reservationsChanged=False smoothing=False " +
                            "valueCursor=True "
                            + "predicateDelegate=False performanceBenchmark=False "
                            + $"saturatedFallback={cursor.SaturatedFallback} "
                            + $"originalQueries={cursor.OriginalQueries}");
                        // Query and read counts are printed as differences from the copies taken
                        // when the stage began. Snapshot reads are printed as 0 unless the origin
                        // snapshot or the target capture actually started.
                        Debug.Log(
                            "[CompanionOriginSnapshotTrace] " +
                            $"frame={Time.frameCount} " +
                            $"actor={actor.GetInstanceID()} " +
                            $"slot={label.GetInstanceID()} " +
                            $"queries={queries} " +
                            $"selected={foundFineCandidate} " +
                            $"snapshot={snapshotFixedHud} " +
                            $"started={originSnapshotStarted} " +
                            $"fixedHudQueries={fixedHudQueries - fixedQuerySnapshot} " +
                            $"fixedHudMismatches={fixedHudMismatches - fixedMismatchSnapshot} " +
                            $"targetQueries={targetQueries - targetQuerySnapshot} " +
                            $"targetMismatches={targetMismatches - targetMismatchSnapshot} " +
                            $"fixedSnapshotReads={(originSnapshotStarted ? snapshotCornerReads : 0)} " +
                            $"legacyFixedReads={legacyCornerReads - legacyFixedSnapshot} " +
                            $"targetCaptured={targetCaptured} " +
                            $"targetSnapshotReads={(targetCaptured ? targetSnapshotReads : 0)} " +
                            $"legacyTargetReads={targetLegacyReads - legacyTargetSnapshot} " +
                            "lazyFixedHud=True " +
                            $"deferredCandidates={originDeferredCandidates} " +
                            "sameFrame=True currentReservations=True " +
                            "originalQueryOrder=True maxQueries=4 " +
                            "zeroQueryCapture=False performanceBenchmark=False " +
                            "allocationBenchmark=False");
                    }
                    // Only a selected candidate is applied. If none was found, placed stays false
                    // and the grid stage runs. The history keeps the remembered lane and side,
                    // takes the cursor's vertical offset and is marked OriginFineSelected.
                    if (foundFineCandidate)
                    {
                        label.rectTransform.anchoredPosition = fineOwn;
                        placed = true;
                        remember = true;
                        current.Lane = previous.Lane;
                        current.Horizontal = previous.Horizontal;
                        current.Vertical = fineVertical;
                        current.OriginFineSelected = true;
                        decision.OriginFineSelected = true;
                        decision.Column = 0;
                        decision.Lane = previous.Lane;
                        decision.Horizontal = previous.Horizontal;
                    }
                }
            }

            // Last stage: a grid of five columns by seventeen lanes, scanned column by column,
            // taking the first clear point. It runs only if no earlier stage placed the label.
            for (int column = 0; column < 5 && !placed; column++)
            {
                // Side columns start on the side preferredSide points to: -1 when origin.x is zero
                // or positive, 1 otherwise.
                float preferredSide = origin.x >= 0f ? -1f : 1f;
                // Column 0 has no offset, and columns 1 to 4 alternate sides in steps of the label
                // width plus 12. With width 100 and origin.x 30, preferredSide is -1, so columns
                // 1, 2, 3 and 4 shift by -112, 112, -224 and 224.
                float horizontal = column == 0
                    ? 0f
                    : ((column + 1) / 2)
                        * (column % 2 == 1 ? preferredSide : -preferredSide)
                        * (size.x + 12f);
                for (int attempt = 0; attempt < 17; attempt++)
                {
                    // Development switches, ignored for rescue labels. Forcing placement blocked
                    // empties every column, so the label overflows. Forcing the horizontal
                    // fallback skips only column 0, so placement starts in a side column.
                    if (!rescue && (DevelopmentForceCompanionPlacementBlocked
                        || (column == 0
                            && DevelopmentForceCompanionHorizontalFallback)))
                        break;

                    // Same lane order as the nearest stage: 0, 1, -1 … 8, -8.
                    int lane = attempt == 0
                        ? 0
                        : ((attempt + 1) / 2)
                            * (attempt % 2 == 1 ? 1 : -1);
                    Vector2 candidate = CompanionLanePoint(
                        origin, size, bounds, lane, horizontal, 0f);
                    // Blocked points are skipped. The first clear one ends the scan, after any
                    // fresh fine adjustment below.
                    if (!CompanionStatusPointClear(
                        candidate, size, label, actor, bounds, origin,
                        subtitleBounds, reserveSubtitle, guideBounds,
                        reserveGuide, rescue))
                        continue;

                    // Fresh fine runs only for a history-capable label in column 0 when the first
                    // clear lane is not lane 0, which means lane 0 itself was blocked. The lane 0
                    // point then becomes the reference its fine candidates are measured against.
                    if (ownerMarker && column == 0 && attempt != 0
                        && CompanionFreshFineEnabled)
                    {
                        // The fixed HUD snapshot is captured here only if the nearest stage has
                        // not already done so. The corner reads it used are added to any earlier
                        // count.
                        if (!snapshotFixedHud)
                        {
                            int querySnapshot = companionFixedHudCornerReads;
                            CaptureCompanionFixedHudSnapshot();
                            snapshotFixedHud = true;
                            snapshotCornerReads += companionFixedHudCornerReads
                                - querySnapshot;
                        }
                        // This is set before the queries below, so Capture passes
                        // freshSnapshotSearch to them. It stays set for the rest of the call.
                        freshSnapshotSearch = true;

                        // freshBaseline is the first clear lane point found.
                        // freshBaselineLanePoint is the unshifted lane 0 point, the reference for
                        // the fresh search and for the distances in its trace.
                        Vector2 freshBaseline = candidate;
                        Vector2 freshBaselineLanePoint = CompanionLanePoint(
                            origin, size, bounds, 0, 0f, 0f);
                        // Protections follow the fine stage's rule, judged at the baseline: a kind
                        // is protected when the baseline's reservation fits and that endpoint is
                        // already clear there.
                        bool freshTextProtected = CompanionWithinReservations(
                                freshBaseline, size, bounds, out _, out _)
                            && CompanionTextEndpointClear(freshBaseline, size, label, actor)
                            && (targetActive || reserveSubtitle);
                        int freshTextRejected = 0;
                        bool freshFixedProtected = CompanionWithinReservations(
                                freshBaseline, size, bounds, out _, out _)
                            && CompanionFixedEndpointClear(freshBaseline, size, label, actor);
                        int freshFixedRejected = 0;
                        bool freshGuideProtected = reserveGuide
                            && CompanionWithinReservations(
                                freshBaseline, size, bounds, out _, out _)
                            && CompanionGuideEndpointClear(freshBaseline, size, label, actor);
                        int freshGuideRejected = 0;
                        bool freshHealthBarProtected = !rescue
                            && EnemyHealthBarAvoidanceEnabled
                            && enemyHealthBarBounds.Count > 0
                            && CompanionWithinReservations(
                                freshBaseline, size, bounds, out _, out _)
                            && CompanionHealthBarEndpointClear(freshBaseline, size, label, actor);
                        int freshHealthBarRejected = 0;
                        freshTextProtected &= !companionLeaderOff && !companionMainRouteOff;
                        freshFixedProtected &= !companionLeaderOff && !companionMainRouteOff;
                        freshGuideProtected &= !companionLeaderOff && !companionMainRouteOff;
                        freshHealthBarProtected &= !companionLeaderOff && !companionMainRouteOff;

                        bool FreshTextEndpointKept(Vector2 point)
                        {
                            if (!freshTextProtected
                                || CompanionTextEndpointClear(point, size, label,
                                    actor))
                                return true;
                            freshTextRejected++;
                            return false;
                        }

                        bool FreshFixedEndpointKept(Vector2 point)
                        {
                            if (!freshFixedProtected
                                || CompanionFixedEndpointClear(point, size, label,
                                    actor))
                                return true;
                            freshFixedRejected++;
                            return false;
                        }

                        bool FreshGuideEndpointKept(Vector2 point)
                        {
                            if (!freshGuideProtected
                                || CompanionGuideEndpointClear(point, size, label,
                                    actor))
                                return true;
                            freshGuideRejected++;
                            return false;
                        }

                        bool FreshHealthBarEndpointKept(Vector2 point)
                        {
                            if (!freshHealthBarProtected
                                || CompanionHealthBarEndpointClear(point, size, label,
                                    actor))
                                return true;
                            freshHealthBarRejected++;
                            return false;
                        }

                        // The search is seeded with the baseline on its own lane with no offsets,
                        // so every fine candidate competes with a point already known to be clear.
                        CompanionNearestLaneSearch freshSearch
                            = new CompanionNearestLaneSearch(freshBaselineLanePoint);
                        freshSearch.Consider(freshBaseline, lane, 0f, 0f);
                        CompanionFreshFineGeometry fineGeometry
                            = new CompanionFreshFineGeometry(
                                freshBaseline, freshBaselineLanePoint,
                                size, bounds);
                        int immutableComparisons = 0;
                        // Four fresh fine points are taken from the geometry object, keyed 0 to 3.
                        for (int key = 0; key < 4; key++)
                        {
                            Vector2 fineCandidate = fineGeometry.Point(key);
                            if (decisionRequested)
                            {
                                Vector2 independent = CompanionFreshFinePoint(
                                    freshBaseline, freshBaselineLanePoint, size,
                                    bounds, key);
                                // Under tracing, each point is recomputed by
                                // CompanionFreshFinePoint and compared bit for bit. So +0 and -0
                                // count as a mismatch, while identical NaN bit patterns count as
                                // equal.
                                if (BitConverter.SingleToInt32Bits(fineCandidate.x)
                                        != BitConverter.SingleToInt32Bits(independent.x)
                                    || BitConverter.SingleToInt32Bits(fineCandidate.y)
                                        != BitConverter.SingleToInt32Bits(independent.y))
                                    immutableComparisons++;
                            }
                            // Here vertical is measured from the baseline itself, not from a lane
                            // point. Baseline y 80 and candidate y 74 give -6, which is kept if 6
                            // is within CompanionFineLimit(size).
                            float vertical = fineCandidate.y - freshBaseline.y;
                            if (Mathf.Abs(vertical) <= CompanionFineLimit(size)
                                && CompanionStatusPointClear(fineCandidate,
                                    size, label, actor, bounds, origin,
                                    subtitleBounds, reserveSubtitle,
                                    guideBounds, reserveGuide, rescue)
                                && FreshTextEndpointKept(fineCandidate)
                                && FreshFixedEndpointKept(fineCandidate)
                                && FreshGuideEndpointKept(fineCandidate)
                                && FreshHealthBarEndpointKept(fineCandidate))
                                freshSearch.Consider(fineCandidate, lane, 0f, vertical);
                        }
                        CompanionNearestLaneSearch refinedFreshSearch = freshSearch;
                        int freshRefinementQueries = 0;
                        // Unlike the nearest stage, fresh refinement has no trace-only mode. It
                        // runs only with CompanionFineRefinementEnabled, and whatever it selects
                        // is then used.
                        if (CompanionFineRefinementEnabled)
                        {
                            CompanionFineRefinement freshRefinement
                                = new CompanionFineRefinement(
                                    freshBaseline, freshBaselineLanePoint,
                                    freshSearch.Selected, size, bounds);
                            // The loop takes at most four refinement points, each recorded back
                            // before the next is requested. The fresh stage can therefore spend up
                            // to eight queries, which its trace reports as the maximum.
                            for (int key = 0; key < 4 && freshRefinement.Available; key++)
                            {
                                Vector2 refinedCandidate = freshRefinement.Next;
                                float vertical = refinedCandidate.y - freshBaseline.y;
                                bool clear = Mathf.Abs(vertical) <= CompanionFineLimit(size)
                                    && CompanionStatusPointClear(refinedCandidate, size, label,
                                        actor, bounds, origin, subtitleBounds, reserveSubtitle,
                                        guideBounds, reserveGuide, rescue)
                                    && FreshTextEndpointKept(refinedCandidate)
                                    && FreshFixedEndpointKept(refinedCandidate)
                                    && FreshGuideEndpointKept(refinedCandidate)
                                    && FreshHealthBarEndpointKept(refinedCandidate);
                                freshRefinementQueries++;
                                freshRefinement.Record(refinedCandidate, clear);
                                if (clear)
                                    refinedFreshSearch.Consider(
                                        refinedCandidate, lane, 0f, vertical);
                            }
                            if (companionDecisionTrace)
                                TraceCompanionRefinementClamp(
                                    freshRefinement, actor, label, "fresh",
                                    freshRefinementQueries);
                        }
                        // The fresh winner replaces candidate on the same lane. Only its vertical
                        // offset goes into current, and Lane follows below.
                        candidate = refinedFreshSearch.Selected;
                        current.Vertical = refinedFreshSearch.Vertical;

                        if (decisionRequested && freshTextRejected > 0)
                            Debug.Log(
                                "[CompanionFreshTextEndpointTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"rejected={freshTextRejected} " +
                                $"baseline={freshBaseline:R} " +
                                $"selected={candidate:R} " +
                                $"baselineClear={CompanionTextEndpointClear(freshBaseline, size, label, actor)} " +
                                $"selectedClear={CompanionTextEndpointClear(candidate, size, label, actor)} " +
                                $"statusClear={CompanionStatusPointClear(candidate, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                                $"scale={EncounterCanvasScale:R} " +
                                $"targetActive={targetActive} " +
                                $"subtitleActive={reserveSubtitle} " +
                                "nearPanelAllowed=True freshSelection=True " +
                                $"historyBreak={decision.HistoryBreak} " +
                                $"column=0 lane={lane} " +
                                "previousCandidateUsed=False " +
                                "firstClearPriority=True originalCandidates=True " +
                                "originalBudgets=True reservationsChanged=False " +
                                "endpointsUnchanged=True " +
                                "originGuardChanged=False smoothing=False " +
                                "combatSafetyCertified=False");
                        if (decisionRequested && freshFixedRejected > 0)
                            TraceCompanionFixedEndpointRejections(
                                freshBaseline, candidate,
                                freshFixedRejected, true, lane, label, size);
                        if (decisionRequested && freshGuideRejected > 0)
                            TraceCompanionGuideEndpointRejections(
                                freshBaseline, candidate,
                                freshGuideRejected, true, lane, label, size);
                        if (decisionRequested && freshHealthBarRejected > 0)
                            TraceCompanionHealthBarEndpointRejections(
                                freshBaseline, candidate,
                                freshHealthBarRejected, true, lane, label, size);
                        // This is logged on every traced fresh pass. improved compares the final
                        // point with the baseline, and refinementImproved compares it with the
                        // four-point winner.
                        if (decisionRequested)
                            Debug.Log(
                                "[CompanionFreshFineTrace] " +
                                $"frame={Time.frameCount} " +
                                $"actor={actor.GetInstanceID()} " +
                                $"slot={label.GetInstanceID()} " +
                                $"lane={lane} " +
                                $"baselineDistance={Vector2.Distance(freshBaseline, freshBaselineLanePoint):R} " +
                                $"freshDistance={Vector2.Distance(candidate, freshBaselineLanePoint):R} " +
                                $"vertical={current.Vertical:R} " +
                                $"fineLimit={CompanionFineLimit(size):R} " +
                                "queries=4 " +
                                $"candidateClear={CompanionStatusPointClear(candidate, size, label, actor, bounds, origin, subtitleBounds, reserveSubtitle, guideBounds, reserveGuide, rescue)} " +
                                $"improved={candidate != freshBaseline} " +
                                $"historyBreak={decision.HistoryBreak} " +
                                "applied=True desktopStatus=True " +
                                "rescue=False column=0 " +
                                "previousCandidateUsed=False sameFrame=True " +
                                "historyGuardChanged=False " +
                                "reservationsChanged=False smoothing=False "
                                + $"coarseDistance={Vector2.Distance(freshSearch.Selected, freshBaselineLanePoint):R} "
                                + $"refinementQueries={freshRefinementQueries} "
                                + $"refinementApplied={CompanionFineRefinementEnabled} "
                                + $"refinementImproved={candidate != freshSearch.Selected} "
                                + $"totalQueries={4 + freshRefinementQueries} "
                                + "maxQueries=8 "
                                + $"freshSnapshot={snapshotFixedHud} "
                                + "immutableFreshGeometry=True "
                                + "originalCoarsePointsCompared=True "
                                + $"coarseGeometryMismatches={immutableComparisons} "
                                + "reservationResultsCached=False "
                                + "geometryAcrossFrames=False "
                                + "performanceBenchmark=False");
                    }

                    // The first clear grid point, possibly adjusted, becomes the placement. break
                    // leaves the lane loop, and placed stops the column loop.
                    label.rectTransform.anchoredPosition = candidate;
                    placed = true;
                    // Only column 0 placements are remembered. A side-column placement leaves
                    // remember false, so the label's history is removed below and the next frame
                    // starts without it. current.Horizontal is not set here and stays zero, which
                    // is the column 0 offset.
                    remember = column == 0;
                    current.Lane = lane;
                    // Side-column placements of non-rescue labels are counted for development
                    // statistics.
                    if (column > 0 && !rescue)
                        DevelopmentHorizontalCompanionPlacements++;
                    decision.Column = column;
                    decision.Lane = lane;
                    break;
                }
            }

            // A non-rescue label that fit nowhere is hidden, loses its history, is counted and is
            // traced. Returning here also keeps it out of placedCompanionLabels. A rescue label
            // that fit nowhere keeps its origin position and carries on.
            if (!placed && !rescue)
            {
                label.gameObject.SetActive(false);
                companionLaneHistory.Remove(label);
                DevelopmentOverheadStatusOverflowCount++;
                decision.Overflow = true;
                TraceCompanionPlacementDecision(decision);
                return;
            }
            // History is written only for owner-marked labels placed by a stage that set remember.
            // In every other case the entry is removed, so a lane that no longer applies cannot be
            // followed next frame.
            if (ownerMarker && remember)
                companionLaneHistory[label] = current;
            else
                companionLaneHistory.Remove(label);
            // Filled only under tracing, and only when the previous record came from a merged or
            // origin-fine placement. The flag tests the final position, and Capture reads it, so
            // it must be set before the trace below.
            if (decisionRequested && hasHistory && previous.Merged)
                mergedFollowCurrentClear = placed
                    && CompanionStatusPointClear(
                        label.rectTransform.anchoredPosition, size, label, actor,
                        bounds, origin, subtitleBounds, reserveSubtitle,
                        guideBounds, reserveGuide, rescue);
            if (decisionRequested && hasHistory && previous.OriginFineSelected)
                originFollowCurrentClear = placed
                    && CompanionStatusPointClear(
                        label.rectTransform.anchoredPosition, size, label, actor,
                        bounds, origin, subtitleBounds, reserveSubtitle,
                        guideBounds, reserveGuide, rescue);
            // Every label that reaches this point is added, rescue labels included. Labels that
            // overflowed returned earlier.
            placedCompanionLabels.Add(label);
            TraceCompanionPlacementDecision(decision);

            // The clearance queries below share one search record with the placement: it is
            // filled from the current state before each query, and the snapshots, caches and
            // trace counters the query moved are written back after it.
            CompanionEndpointCandidate Capture(Vector2 statusSize, Text status, Transform owner) =>
                new CompanionEndpointCandidate
                {
                    label = status, actor = owner, camera = camera, size = statusSize,
                    origin = origin, bounds = bounds, rescue = rescue,
                    reserveSubtitle = reserveSubtitle, subtitleBounds = subtitleBounds,
                    reserveGuide = reserveGuide, guideBounds = guideBounds,
                    snapshotFixedHud = snapshotFixedHud, endpointSnapshot = endpointSnapshot,
                    originSnapshotRequested = originSnapshotRequested,
                    candidateGeometryCaptured = candidateGeometryCaptured,
                    candidateGeometry = candidateGeometry, targetCaptured = targetCaptured,
                    targetActive = targetActive, targetBounds = targetBounds,
                    snapshotCornerReads = snapshotCornerReads,
                    originSnapshotStarted = originSnapshotStarted,
                    originDeferredCandidates = originDeferredCandidates,
                    freshSnapshotSearch = freshSnapshotSearch, fixedHudQueries = fixedHudQueries,
                    fixedHudMismatches = fixedHudMismatches, legacyCornerReads = legacyCornerReads,
                    targetQueries = targetQueries, targetMismatches = targetMismatches,
                    targetSnapshotReads = targetSnapshotReads, targetLegacyReads = targetLegacyReads,
                    placedStatusQueries = placedStatusQueries, placedStatusReads = placedStatusReads,
                    placedStatusOriginalReads = placedStatusOriginalReads,
                    placedStatusMismatches = placedStatusMismatches,
                    endpointSnapshotMismatches = endpointSnapshotMismatches,
                    candidatePanelQueries = candidatePanelQueries,
                    candidateReservedQueries = candidateReservedQueries,
                    candidateGeometryMismatches = candidateGeometryMismatches,
                    current = current, previous = previous, hasHistory = hasHistory,
                    decisionRequested = decisionRequested, decision = decision,
                    placed = placed, remember = remember,
                    mergedFollowCurrentClear = mergedFollowCurrentClear,
                    originFollowCurrentClear = originFollowCurrentClear
                };
            // Local functions capture the method's locals by reference, so these assignments
            // change what the next Capture reads. Only snapshot, cache and counter fields come
            // back. Bounds, reservations, history records, decision, placed, remember,
            // originSnapshotRequested and freshSnapshotSearch flow one way only.
            void Release(ref CompanionEndpointCandidate search)
            {
                snapshotFixedHud = search.snapshotFixedHud;
                endpointSnapshot = search.endpointSnapshot;
                candidateGeometryCaptured = search.candidateGeometryCaptured;
                candidateGeometry = search.candidateGeometry;
                targetCaptured = search.targetCaptured;
                targetActive = search.targetActive;
                targetBounds = search.targetBounds;
                snapshotCornerReads = search.snapshotCornerReads;
                originSnapshotStarted = search.originSnapshotStarted;
                originDeferredCandidates = search.originDeferredCandidates;
                fixedHudQueries = search.fixedHudQueries;
                fixedHudMismatches = search.fixedHudMismatches;
                legacyCornerReads = search.legacyCornerReads;
                targetQueries = search.targetQueries;
                targetMismatches = search.targetMismatches;
                targetSnapshotReads = search.targetSnapshotReads;
                targetLegacyReads = search.targetLegacyReads;
                placedStatusQueries = search.placedStatusQueries;
                placedStatusReads = search.placedStatusReads;
                placedStatusOriginalReads = search.placedStatusOriginalReads;
                placedStatusMismatches = search.placedStatusMismatches;
                endpointSnapshotMismatches = search.endpointSnapshotMismatches;
                candidatePanelQueries = search.candidatePanelQueries;
                candidateReservedQueries = search.candidateReservedQueries;
                candidateGeometryMismatches = search.candidateGeometryMismatches;
            }
            // Query starts from Capture and then overrides the per-label inputs with its
            // arguments. Every call in this method passes the method's own size, label, actor,
            // bounds, origin, reservations and rescue flag, so the overrides equal the captured
            // values.
            CompanionEndpointCandidate Query(Vector2 statusSize, Text status, Transform owner,
                Rect searchBounds, Vector2 statusOrigin, Rect subtitleRect, bool subtitleReserved,
                Rect guideRect, bool guideReserved, bool rescueLabel)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, owner);
                search.bounds = searchBounds;
                search.origin = statusOrigin;
                search.subtitleBounds = subtitleRect;
                search.reserveSubtitle = subtitleReserved;
                search.guideBounds = guideRect;
                search.reserveGuide = guideReserved;
                search.rescue = rescueLabel;
                return search;
            }
            // Status clearance builds a fresh record, lets CompanionCandidateClear answer and
            // update it, then writes the state back before returning. The order Query, evaluate,
            // Release is what lets later queries see the changes.
            bool CompanionStatusPointClear(Vector2 point, Vector2 statusSize, Text status,
                Transform owner, Rect searchBounds, Vector2 statusOrigin, Rect subtitleRect,
                bool subtitleReserved, Rect guideRect, bool guideReserved, bool rescueLabel)
            {
                CompanionEndpointCandidate search = Query(statusSize, status, owner, searchBounds,
                    statusOrigin, subtitleRect, subtitleReserved, guideRect, guideReserved, rescueLabel);
                bool clear = CompanionCandidateClear(point, ref search);
                Release(ref search);
                return clear;
            }
            // Follows the same sequence as status clearance but returns which blocks apply. The
            // diagnostic checks compare its None result with CompanionStatusPointClear.
            CompanionCandidateBlocks CompanionCandidateBlocking(Vector2 point, Vector2 statusSize,
                Text status, Transform owner, Rect searchBounds, Vector2 statusOrigin,
                Rect subtitleRect, bool subtitleReserved, Rect guideRect, bool guideReserved,
                bool rescueLabel)
            {
                CompanionEndpointCandidate search = Query(statusSize, status, owner, searchBounds,
                    statusOrigin, subtitleRect, subtitleReserved, guideRect, guideReserved, rescueLabel);
                CompanionCandidateBlocks blocks = EvaluateCompanionCandidate(point, ref search);
                Release(ref search);
                return blocks;
            }
            // Endpoint checks skip Query and use the placement-wide bounds and reservations as
            // captured. Only the point, size, label and owner vary between calls.
            bool CompanionTextEndpointClear(Vector2 point, Vector2 statusSize, Text status, Transform owner)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, owner);
                bool clear = EndpointClearOfTargetAndSubtitle(point, ref search);
                Release(ref search);
                return clear;
            }
            bool CompanionFixedEndpointClear(Vector2 point, Vector2 statusSize, Text status, Transform owner)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, owner);
                bool clear = EndpointClearOfFixedHud(point, ref search);
                Release(ref search);
                return clear;
            }
            bool CompanionGuideEndpointClear(Vector2 point, Vector2 statusSize, Text status, Transform owner)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, owner);
                bool clear = EndpointClearOfGuide(point, ref search);
                Release(ref search);
                return clear;
            }
            bool CompanionHealthBarEndpointClear(Vector2 point, Vector2 statusSize, Text status, Transform owner)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, owner);
                bool clear = EndpointClearOfHealthBars(point, ref search);
                Release(ref search);
                return clear;
            }
            // The rejection traces take their owner from the captured actor rather than from a
            // parameter. Like the queries, they run through Capture and Release, so they see the
            // latest snapshots.
            void TraceCompanionFixedEndpointRejections(Vector2 baseline, Vector2 selected,
                int rejected, bool fresh, int lane, Text status, Vector2 statusSize)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, actor);
                LogFixedEndpointTrace(baseline, selected, rejected, fresh, lane, ref search);
                Release(ref search);
            }
            void TraceCompanionGuideEndpointRejections(Vector2 baseline, Vector2 selected,
                int rejected, bool fresh, int lane, Text status, Vector2 statusSize)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, actor);
                LogGuideEndpointTrace(baseline, selected, rejected, fresh, lane, ref search);
                Release(ref search);
            }
            void TraceCompanionHealthBarEndpointRejections(Vector2 baseline, Vector2 selected,
                int rejected, bool fresh, int lane, Text status, Vector2 statusSize)
            {
                CompanionEndpointCandidate search = Capture(statusSize, status, actor);
                LogHealthBarEndpointTrace(baseline, selected, rejected, fresh, lane, ref search);
                Release(ref search);
            }
            // The decision is written back so the caller's copy matches the stored record.
            void TraceCompanionPlacementDecision(CompanionPlacementDecision traced)
            {
                // Capture copies the method's decision, so the traced value is put into the record
                // explicitly before it is logged.
                CompanionEndpointCandidate search = Capture(size, label, actor);
                search.decision = traced;
                LogCompanionEndpointDecisions(ref search);
                Release(ref search);
                decision = search.decision;
            }
        }
    }
}
