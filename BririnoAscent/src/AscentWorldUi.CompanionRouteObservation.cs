/*
 * Companion status labels and their leader lines are tested against fixed HUD panels, and a
 * diagnostic pass looks for alternative three-segment leader routes and logs them without drawing
 * any. ObserveDevelopmentCompanionRoutes runs first in a frame: it clears and refills
 * companionRouteSnapshots, stamps companionRouteSnapshotFrame and tallies results in
 * companionRouteCounts. DevelopmentObserveCompanionRouteFinal only acts later in that same frame.
 * It rechecks each snapshot for staleness, compares candidate routes and visible straight leader
 * lines with the locator HUD's cue reservations, and adds up counters and errors.
 * DevelopmentReportCompanionRoutes prints the totals, and per-event logs are limited by hash sets
 * of string keys so each combination is logged once.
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
        /// Returns true on the first HUD element the candidate overlaps and records that element's
        /// name, rect and transform in text.Rejection. The check order (boss, objective, edge
        /// guides, announcement, phase banner, prism panel) decides which name is reported when
        /// several overlap.
        /// </summary>
        private bool CompanionLabelOverlapsFixedHud(Rect candidate, ref CompanionRouteTextSnapshot text)
        {
            // The query counter goes up on every call, but TryHudRect runs for the boss panel only
            // once per snapshot; later calls reuse text.Boss and text.BossActive.
            text.BossQueries++;
            if (!text.BossCaptured)
            {
                text.BossActive = TryHudRect(bossPanel, out text.Boss, 8.0f);
                text.BossCaptured = true;
            }
            if (text.BossActive && candidate.Overlaps(text.Boss))
            {
                text.Rejection.Record("Boss", text.Boss, bossPanel); return true;
            }
            // Same caching as the boss panel: one TryHudRect call per snapshot, with a query
            // counted on every call that gets past the boss test.
            text.ObjectiveQueries++;
            if (!text.ObjectiveCaptured)
            {
                text.ObjectiveActive = TryHudRect(objectivePanel, out text.Objective, 8.0f);
                text.ObjectiveCaptured = true;
            }
            if (text.ObjectiveActive && candidate.Overlaps(text.Objective))
            {
                text.Rejection.Record("Objective", text.Objective, objectivePanel); return true;
            }
            // Edge guides, the announcement, the phase banner and the prism panel are not cached,
            // so their rects are re-read on every call.
            foreach (RectTransform guide in edgeGuidanceHud)
            {
                if (TryHudRect(guide, out Rect edge, 8.0f) && candidate.Overlaps(edge))
                {
                    text.Rejection.Record("Edge", edge, guide); return true;
                }
            }
            if (TryHudRect(announcement.rectTransform, out Rect announcementRect, 8.0f) && candidate.Overlaps(announcementRect))
            {
                text.Rejection.Record("Announcement", announcementRect, announcement.rectTransform); return true;
            }
            if (TryHudRect(bossPhaseBanner, out Rect phase, 8.0f) && candidate.Overlaps(phase))
            {
                text.Rejection.Record("Phase", phase, bossPhaseBanner); return true;
            }
            if (TryHudRect(bossPrismSweepSafetyLostPanel, out Rect prism, 8.0f) && candidate.Overlaps(prism))
            {
                text.Rejection.Record("Prism", prism, bossPrismSweepSafetyLostPanel); return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only when the active state actually changes. If the root is already in the
        /// wanted state, it returns false and SetActive is not called.
        /// </summary>
        private static bool SetCompanionLeaderVisibility(CompanionStatusLeader leader)
        {
            if (leader.Root.gameObject.activeSelf == leader.Wanted) return false;
            leader.Root.gameObject.SetActive(leader.Wanted);
            return true;
        }
        /// <summary>
        /// Axis-aligned box around a segment, grown by padding on every side. For example, from
        /// (10,20) to (30,5) with padding 4 gives min (6,1) and max (34,24).
        /// </summary>
        private static Rect DevelopmentRouteSegmentBounds(Vector2 from, Vector2 to, float padding)
        {
            Vector2 lower = Vector2.Min(from, to) - Vector2.one * padding;
            Vector2 upper = Vector2.Max(from, to) + Vector2.one * padding;
            return Rect.MinMaxRect(lower.x, lower.y, upper.x, upper.y);
        }
        /// <summary>
        /// Shrinks the clearance box by 4 on each side before testing, so the segment's own label
        /// may touch the outer 4-unit band without blocking the route.
        /// </summary>
        private static bool DevelopmentRouteOwnPanelClear(Rect clearanceBounds, Rect panel)
        {
            Rect inner = Rect.MinMaxRect(
                clearanceBounds.xMin + 4.0f, clearanceBounds.yMin + 4.0f,
                clearanceBounds.xMax - 4.0f, clearanceBounds.yMax - 4.0f);
            return !inner.Overlaps(panel);
        }
        /// <summary>
        /// Tries up to eight orthogonal detours. Each detour goes horizontally from origin to a
        /// vertical lane, runs along the lane to end.y, then goes horizontally to end. The first
        /// lane whose three padded segments all pass the clear predicate is returned.
        /// </summary>
        private static CompanionRouteResult FindDevelopmentCompanionRoute(
            Vector2 origin, Vector2 end, float padding, float scale,
            Func<Rect, bool> clear, out Vector2 first, out Vector2 second, out int attempts)
        {
            first = second = default; attempts = 0;
            // Non-finite coordinates, zero or negative padding or scale, or a null predicate give
            // Invalid with attempts left at 0 and both outputs at default.
            if (!(float.IsFinite(origin.x) && float.IsFinite(origin.y) && float.IsFinite(end.x)
                && float.IsFinite(end.y) && float.IsFinite(padding) && float.IsFinite(scale)
                && padding > 0.0f && scale > 0.0f) || clear == null) return CompanionRouteResult.Invalid;
            // A zero-length segment yields a square of side 2×padding centred on the point. If
            // either endpoint is blocked, no lane is tried and attempts stays 0.
            if (!clear(DevelopmentRouteSegmentBounds(origin, origin, padding))) return CompanionRouteResult.OriginBlocked;
            if (!clear(DevelopmentRouteSegmentBounds(end, end, padding))) return CompanionRouteResult.EndBlocked;
            for (int i = 0; i < 8; i++)
            {
                attempts++;
                // Lanes alternate left and right of origin.x at growing distances of 24/scale.
                // With scale 2, i=0..7 gives offsets −12, +12, −24, +24, −36, +36, −48, +48.
                float lane = origin.x + ((i / 2) + 1) * 24.0f / scale * ((i % 2) == 0 ? -1.0f : 1.0f);
                Vector2 p1 = new Vector2(lane, origin.y), p2 = new Vector2(lane, end.y);
                // The segments are tested in route order, and the first blocked one skips the
                // lane. Short-circuiting means later segments of a failed lane are never tested.
                if (!clear(DevelopmentRouteSegmentBounds(origin, p1, padding))
                    || !clear(DevelopmentRouteSegmentBounds(p1, p2, padding))
                    || !clear(DevelopmentRouteSegmentBounds(p2, end, padding))) continue;
                // attempts ends between 1 and 8 here, counting the lane that succeeded.
                first = p1; second = p2; return CompanionRouteResult.Candidate;
            }
            // All eight lanes failed, so attempts is 8.
            return CompanionRouteResult.NoCandidate;
        }
        /// <summary>
        /// Builds this frame's route snapshots from the current labels, leaders and placement
        /// decisions. Snapshots are stored for every result, and a log line is written only for the
        /// first occurrence of each wave/result pair.
        /// </summary>
        private void ObserveDevelopmentCompanionRoutes(float padding, float scale)
        {
            if (!companionRouteTrace) return;
            // Clearing and stamping the frame marks the snapshot list as belonging to this frame
            // only. DevelopmentObserveCompanionRouteFinal ignores the list once the frame number
            // moves on.
            companionRouteSnapshots.Clear();
            companionRouteSnapshotFrame = Time.frameCount;
            foreach (KeyValuePair<Transform, Text> item in companionStatusLabels)
            {
                Text label = item.Value;
                // The label's position in companionLabels is used as the index into
                // companionStatusLeaders, so the two lists are read as parallel. Labels not found
                // in companionLabels are skipped before that index is used.
                int lineIndex = companionLabels.IndexOf(label);
                // Hidden labels and labels in rescueLabels are skipped, so no route is searched
                // for them.
                if (lineIndex < 0 || !label.gameObject.activeInHierarchy || rescueLabels.Contains(label)) continue;
                CompanionStatusLeader leader = companionStatusLeaders[lineIndex];
                // Only leaders stamped this frame for this same actor, in the Reserved state and
                // already clearance-checked, are observed. Leftovers from earlier frames or reused
                // slots are ignored.
                if (leader.Frame != Time.frameCount || leader.Actor != item.Key.GetInstanceID()
                    || leader.State != CompanionLeaderState.Reserved || !leader.ClearanceChecked) continue;
                CompanionPlacementDecision decision;
                // A placement decision from this frame for the same actor is also required. Its
                // fields feed the log line below.
                if (!companionPlacementDecisions.TryGetValue(label, out decision) || decision.Frame != Time.frameCount
                    || decision.Actor != item.Key.GetInstanceID()) continue;
                CompanionRouteResult result = FindDevelopmentCompanionRoute(
                    leader.Origin, leader.End, padding, scale,
                    bounds =>
                    {
                        // Each segment box must first pass CompanionLeaderClear, then the
                        // label-specific tests that follow.
                        if (!CompanionLeaderClear(bounds)) return false;
                        // The label's rect is built by treating anchoredPosition as its centre.
                        // Its size is not padded, because DevelopmentRouteOwnPanelClear already
                        // insets the segment box by 4.
                        Rect ownLabel = new Rect(label.rectTransform.anchoredPosition - label.rectTransform.rect.size * 0.5f, label.rectTransform.rect.size);
                        if (!DevelopmentRouteOwnPanelClear(bounds, ownLabel)) return false;
                        foreach (Text other in companionLabels)
                        {
                            if (other == label || !other.gameObject.activeInHierarchy) continue;
                            // Other active labels are grown by 4 on each side, so a 100×20 label
                            // centred at (0,0) becomes (−54,−14) to (54,14).
                            Rect otherBounds = new Rect(other.rectTransform.anchoredPosition - other.rectTransform.rect.size * 0.5f - Vector2.one * 4.0f, other.rectTransform.rect.size + Vector2.one * 8.0f);
                            if (bounds.Overlaps(otherBounds)) return false;
                        }
                        foreach (CompanionStatusLeader other in companionStatusLeaders)
                        {
                            // Other leaders block only when they are stamped this frame and
                            // active. Their ClearanceBounds are used as they are, without extra
                            // padding.
                            if (other == leader || other.Frame != Time.frameCount || !other.Root.gameObject.activeInHierarchy) continue;
                            if (bounds.Overlaps(other.ClearanceBounds)) return false;
                        }
                        return true;
                    },
                    out Vector2 first, out Vector2 second, out int attempts);
                // The snapshot keeps the leader's own origin and end, so routes never move
                // endpoints. first and second stay at default unless the result is Candidate.
                companionRouteSnapshots.Add(new CompanionRouteSnapshot
                {
                    Actor = item.Key, Label = label, Leader = leader, Result = result,
                    Origin = leader.Origin, First = first, Second = second, End = leader.End, Padding = padding
                });
                // TryGetValue leaves count at 0 for a result not yet seen, so the first hit stores
                // 1.
                companionRouteCounts.TryGetValue(result, out int count); companionRouteCounts[result] = count + 1;
                string key = game.Wave + "/" + result;
                // The key combines wave and result. A repeated key skips only the log, and the
                // snapshot and count above are still recorded.
                if (!companionRouteCaptured.Add(key)) continue;
                DevelopmentCompanionRouteCaptureFrame = Time.frameCount;
                Debug.Log(string.Format("[CompanionRouteCandidateTrace] first frame={0} room={1} actor={2} slot={3} language={4} screen={5}x{6} camera={7} scale={8:F3} safe={9} pixelRect={10} projected={11} layoutPosition={12} historyBreak={13} retained={14} lane={15} result={16} attempts={17} origin={18} first={19} second={20} end={21} paddingCanvas={22:F3} straightBlocks={23} copy=[{24}] renderedCopy=[{25}] layoutSnapshots=True beforeMerge=True endpointsUnchanged=True candidatesNotRendered=True readOnlyObservation=True optionalLineGuardSeparate=True performanceBenchmark=False",
                                        Time.frameCount, game.Wave, item.Key.GetInstanceID(), label.GetInstanceID(),
                                        GameLocalization.Code(GameLocalization.Current), Screen.width, Screen.height,
                                        decision.Camera, scale, decision.Safe, decision.PixelRect, decision.Projected,
                                        decision.Position, decision.HistoryBreak, decision.Retained, decision.Lane, result, attempts,
                                        leader.Origin, first, second, leader.End, padding, leader.Blocks, label.text, GameLocalization.TranslateUi(label.text)));
            }
        }
        /// <summary>
        /// Prints cumulative summaries for every trace enabled. The leader summary depends only on
        /// companionLeaderTrace, and the other four need companionRouteTrace.
        /// </summary>
        public void DevelopmentReportCompanionRoutes()
        {
            // freshSelectionSamples is derived as routed samples minus retained samples, for
            // example 40 samples with 15 retained gives 25.
            if (companionLeaderTrace) Debug.Log(string.Format("[CompanionRoutedLeaderTrace] complete samples={0} errors={1} retainedSamples={2} freshSelectionSamples={3} preferenceRevalidated=True maxCandidates=8 mainRouteEnabled={4} afterMerge=True freshActorSnapshot=True segments=3 allSegmentsReserved=True endpointsUnchanged=True physicalInput=False wholeSafetyCertified=False performanceBenchmark=False straightObservationSeparate=True outlineColorChecked=True roleColorChecked=True",
                companionRoutedSamples, companionRoutedErrors, companionRoutedRetainedSamples, companionRoutedSamples - companionRoutedRetainedSamples, !companionMainRouteOff));
            if (!companionRouteTrace) return;
            Debug.Log(string.Format("[CompanionLateStatusGuardTrace] complete hiddenSamples={0} afterMerge=True onlyOptionalLinesHidden=True panelPaddingCanvas=4 fullLineClearancePreserved=True labelsAndHistoryPreserved=True hiddenSamplesNotUniqueFrames=True performanceBenchmark=False",
                DevelopmentCompanionLateStatusHidden));
            List<string> parts = new List<string>(); int total = 0;
            // Iterating every enum value prints results never seen as ":0", and total is the sum
            // of all per-result counts.
            foreach (CompanionRouteResult result in Enum.GetValues(typeof(CompanionRouteResult)))
            {
                companionRouteCounts.TryGetValue(result, out int n); total += n; parts.Add(result + ":" + n);
            }
            Debug.Log(string.Format("[CompanionRouteCandidateTrace] complete samples={0} results={1} layoutSnapshots=True beforeMerge=True extraOrdinaryPanelsAndVisibleCuesReserved=True candidatesNotRendered=True readOnlyObservation=True optionalLineGuardSeparate=True wholeStabilityCertified=False performanceBenchmark=False searchAffectsTiming=True", total, string.Join(";", parts)));
            Debug.Log(string.Format("[CompanionRouteFinalTrace] complete samples={0} errors={1} candidates={2} candidateStatusVisible={3} candidateMerged={4} candidateBadgeBlocked={5} candidateLineBlocked={6} visibleStraightSamples={7} visibleStraightBlocked={8} visibleStraightBadgeBlocked={9} visibleStraightLineBlocked={10} lateLocatorHidden={11} lateLocatorGuardEnabled={12} afterMerge=True conservativeRectangles=True badgePaddingCanvas=8 linePaddingCanvas=4 candidatesNotRendered=True wholeSafetyCertified=False performanceBenchmark=False observationAffectsTiming=True",
                companionRouteFinalSamples, companionRouteFinalErrors, companionRouteFinalCandidates, companionRouteFinalVisible, companionRouteFinalMerged,
                companionRouteFinalBadgeBlocks, companionRouteFinalLineBlocks, companionRouteVisibleStraightSamples, companionRouteVisibleStraightBlocks,
                companionRouteVisibleStraightBadgeBlocks, companionRouteVisibleStraightLineBlocks, DevelopmentCompanionLateLocatorHidden, !companionLateLocatorGuardOff));
            Debug.Log(string.Format("[CompanionLineGeometryTrace] complete pairs={0} outlineContactPairs={1} strokeContactPairs={2} clearanceQuadMarginPairs={3} aabbOnlyPairs={4} errors={5} lateLineHidden={6} lateLineGuardEnabled={7} afterMerge=True actualTransformedQuads=True marginCanvas=4 touchingIsContact=True pairCountsNotUniqueFrames=True reservationRulesUnchanged=True optionalContactGuardSeparate=True pixelsCertified=False performanceBenchmark=False",
                companionLineGeometryPairs, companionLineGeometryOutlineHits, companionLineGeometryStrokeHits,
                companionLineGeometryMarginHits, companionLineGeometryAabbOnlyPairs, companionLineGeometryErrors,
                DevelopmentCompanionLateLineHidden, !companionLateLineGuardOff));
        }
        /// <summary>
        /// Wraps the snapshot in a RouteSnapshotQuery and passes it by reference to
        /// RouteOverlapsPaddedBounds, which gives the answer.
        /// </summary>
        private static bool DevelopmentRouteCandidateOverlaps(Rect bounds, float padding,
            CompanionRouteSnapshot snapshot)
        {
            var route = new RouteSnapshotQuery { snapshot = snapshot };
            return RouteOverlapsPaddedBounds(bounds, padding, ref route);
        }
        /// <summary>
        /// Grows a rect by padding on every side, so (0,0)–(10,10) with padding 8 becomes
        /// (−8,−8)–(18,18).
        /// </summary>
        private static Rect DevelopmentPaddedLocatorRect(Rect bounds, float padding) =>
            Rect.MinMaxRect(bounds.xMin - padding, bounds.yMin - padding,
                bounds.xMax + padding, bounds.yMax + padding);
        /// <summary>
        /// Checks this frame's route snapshots and visible straight leader lines against the
        /// locator HUD's cue reservations. The out parameter reports this call's error count, which
        /// is also added to the running total.
        /// </summary>
        public void DevelopmentObserveCompanionRouteFinal(out int errors)
        {
            errors = 0;
            // If tracing is off or no snapshots were taken this frame, nothing is counted and
            // errors stays 0.
            if (!companionRouteTrace || companionRouteSnapshotFrame != Time.frameCount) return;
            // The locator component is looked up once and cached in companionRouteLocator.
            if (companionRouteLocator == null) companionRouteLocator = GetComponent<ProtectedCharacterLocatorHud>();
            if (companionRouteLocator == null || !companionRouteLocator.DevelopmentReadCueReservations(companionLocatorReservations, safeRoot))
            {
                // This failure is added straight to companionRouteFinalErrors because the closing
                // errors addition is only in the else branch, so it is counted once.
                errors = 1; companionRouteFinalErrors++; CaptureRouteFinalFailure("locator-unavailable-or-stale");
            }
            else
            {
                foreach (CompanionRouteSnapshot snapshot in companionRouteSnapshots)
                {
                    companionRouteFinalSamples++;
                    // Freshness is checked again because the label map, leaders or decisions may
                    // have been reassigned since the snapshot was taken. A destroyed actor
                    // compares equal to null and fails the first test.
                    bool slotFresh = snapshot.Actor != null
                        && companionStatusLabels.TryGetValue(snapshot.Actor, out Text liveLabel)
                        && liveLabel == snapshot.Label
                        && snapshot.Leader.Frame == Time.frameCount
                        && snapshot.Leader.Actor == snapshot.Actor.GetInstanceID()
                        && companionPlacementDecisions.TryGetValue(snapshot.Label, out CompanionPlacementDecision decision2)
                        && decision2.Frame == Time.frameCount
                        && decision2.Actor == snapshot.Actor.GetInstanceID();
                    // Stale snapshots are counted as errors and excluded from every counter and
                    // log below.
                    if (!slotFresh) { errors++; CaptureRouteFinalFailure("actor-slot-or-layout-stale"); continue; }
                    bool labelVisible = snapshot.Label.gameObject.activeInHierarchy;
                    bool merged = companionPlacementDecisions[snapshot.Label].Merged;
                    // Only Candidate routes are tested against cues. For other results badgeHits
                    // and lineHits stay 0.
                    bool candidate = snapshot.Result == CompanionRouteResult.Candidate;
                    int badgeHits = 0, lineHits = 0;
                    string witness = string.Empty, ownWitness = string.Empty;
                    foreach (ProtectedCharacterLocatorHud.DevelopmentCueReservation cue in companionLocatorReservations)
                    {
                        // If several cues belong to the same actor, ownWitness ends up holding the
                        // last one.
                        if (cue.Actor == snapshot.Actor.GetInstanceID()) ownWitness = FormatCueReservation(cue);
                        // Badges are tested with 8 units of padding and locator lines with 4,
                        // matching the padding values printed in the summary line.
                        bool badge = candidate && cue.BadgeVisible
                            && DevelopmentRouteCandidateOverlaps(cue.BadgeBounds, 8.0f, snapshot);
                        bool line = candidate && cue.LeaderVisible
                            && DevelopmentRouteCandidateOverlaps(cue.LeaderBounds, 4.0f, snapshot);
                        if (badge) badgeHits++;
                        if (line) lineHits++;
                        // witness keeps only the first cue that hit, with flags showing whether it
                        // was a badge hit, a line hit or the same actor.
                        if ((badge || line) && witness.Length == 0)
                            witness = string.Format("badgeHit:{0},lineHit:{1},sameActor:{2},{3}", badge, line,
                                cue.Actor == snapshot.Actor.GetInstanceID(), FormatCueReservation(cue));
                    }
                    // Candidate counters count snapshots, not cues, so one snapshot blocked by
                    // three badges adds 1 to companionRouteFinalBadgeBlocks.
                    if (candidate)
                    {
                        companionRouteFinalCandidates++;
                        if (labelVisible) companionRouteFinalVisible++;
                        if (merged) companionRouteFinalMerged++;
                        if (badgeHits > 0) companionRouteFinalBadgeBlocks++;
                        if (lineHits > 0) companionRouteFinalLineBlocks++;
                    }
                    // Logging is deduplicated per wave, result, visibility, merge state and
                    // whether any badge or line was hit.
                    string key = game.Wave + "/" + snapshot.Result + "/" + labelVisible + "/" + merged + "/" + (badgeHits > 0) + "/" + (lineHits > 0);
                    if (!companionRouteFinalCaptured.Add(key)) continue;
                    DevelopmentCompanionRouteFinalCaptureFrame = Time.frameCount;
                    Debug.Log(string.Format("[CompanionRouteFinalTrace] first frame={0} room={1} actor={2} slot={3} language={4} screen={5}x{6} locatorFrame={7} result={8} statusVisible={9} merged={10} lineVisible={11} badgeBlocks={12} lineBlocks={13} origin={14} first={15} second={16} end={17} paddingCanvas={18:F3} copy=[{19}] renderedCopy=[{20}] ownLocator=[{21}] witness=[{22}] fresh={23} afterMerge=True conservativeRectangles=True candidatesNotRendered=True readOnlyObservation=True optionalLineGuardSeparate=True performanceBenchmark=False",
                        Time.frameCount, game.Wave, snapshot.Actor.GetInstanceID(), snapshot.Label.GetInstanceID(),
                        GameLocalization.Code(GameLocalization.Current), Screen.width, Screen.height,
                        companionRouteLocator.DevelopmentPlacementFrame, snapshot.Result, labelVisible, merged,
                        snapshot.Leader.Root.gameObject.activeInHierarchy, badgeHits, lineHits,
                        snapshot.Origin, snapshot.First, snapshot.Second, snapshot.End, snapshot.Padding,
                        snapshot.Label.text, GameLocalization.TranslateUi(snapshot.Label.text), ownWitness, witness, slotFresh));
                }
                // Second pass over every active leader line stamped this frame, testing the
                // straight line that is actually shown rather than candidates.
                foreach (CompanionStatusLeader leader in companionStatusLeaders)
                {
                    if (!leader.Root.gameObject.activeInHierarchy || leader.Frame != Time.frameCount) continue;
                    companionRouteVisibleStraightSamples++;
                    bool straightBadge = false, straightLine = false;
                    ProtectedCharacterLocatorHud.LineQuad outlineQuad = ProtectedCharacterLocatorHud.ReadLineQuad(
                        leader.Root, safeRoot, companionLineGeometryCorners);
                    ProtectedCharacterLocatorHud.LineQuad strokeQuad = ProtectedCharacterLocatorHud.ReadLineQuad(
                        leader.Line.rectTransform, safeRoot, companionLineGeometryCorners);
                    // A bad quad adds one error per leader, but the cue tests below still run with
                    // the quads that were read.
                    if (!outlineQuad.Valid || !strokeQuad.Valid)
                    { errors++; companionLineGeometryErrors++; CaptureRouteFinalFailure("visible-line-quad-invalid"); }
                    foreach (ProtectedCharacterLocatorHud.DevelopmentCueReservation cue in companionLocatorReservations)
                    {
                        // These box tests use the leader's ClearanceBounds against cue bounds
                        // padded by 8 for badges and 4 for lines.
                        bool badge = cue.BadgeVisible && leader.ClearanceBounds.Overlaps(
                            DevelopmentPaddedLocatorRect(cue.BadgeBounds, 8.0f));
                        bool line = cue.LeaderVisible && leader.ClearanceBounds.Overlaps(
                            DevelopmentPaddedLocatorRect(cue.LeaderBounds, 4.0f));
                        straightBadge |= badge; straightLine |= line;
                        if (cue.LeaderVisible)
                        {
                            // Unlike the leader quads, invalid locator quads add an error for each
                            // cue.
                            if (!cue.LeaderQuad.Valid || !cue.StrokeQuad.Valid)
                            { errors++; companionLineGeometryErrors++; CaptureRouteFinalFailure("locator-line-quad-invalid"); }
                            // Outline and stroke tests use exact quad contact with zero tolerance.
                            // The margin test uses the clearance rectangle with a 4-unit margin
                            // against the locator line.
                            bool outlineHit = ProtectedCharacterLocatorHud.LineQuadsOverlap(outlineQuad, cue.LeaderQuad, 0.0f);
                            bool strokeHit = ProtectedCharacterLocatorHud.LineQuadsOverlap(strokeQuad, cue.StrokeQuad, 0.0f);
                            bool marginHit = ProtectedCharacterLocatorHud.LineQuadsOverlap(
                                ProtectedCharacterLocatorHud.RectQuad(leader.ClearanceBounds),
                                cue.LeaderQuad, 4.0f);
                            // Geometry pairs are counted only when the padded boxes already
                            // overlap. A pair without margin contact is counted as box-only.
                            if (line)
                            {
                                companionLineGeometryPairs++;
                                if (outlineHit) companionLineGeometryOutlineHits++;
                                if (strokeHit) companionLineGeometryStrokeHits++;
                                if (marginHit) companionLineGeometryMarginHits++;
                                else companionLineGeometryAabbOnlyPairs++;
                            }
                            // A quad contact should fall inside the padded box contact. The two
                            // boxes are compared as quads with a 0.01 tolerance so that
                            // edge-touching rounding does not flag an error.
                            bool quadLedByRect = ProtectedCharacterLocatorHud.LineQuadsOverlap(
                                ProtectedCharacterLocatorHud.RectQuad(leader.ClearanceBounds),
                                ProtectedCharacterLocatorHud.RectQuad(DevelopmentPaddedLocatorRect(cue.LeaderBounds, 4.0f)),
                                0.01f);
                            if ((outlineHit || marginHit) && !quadLedByRect)
                            { errors++; companionLineGeometryErrors++; CaptureRouteFinalFailure("quad-contact-outside-conservative-reservation"); }
                            // Stroke contact without outline contact is flagged, because the
                            // stroke is expected to lie within the outline.
                            if (strokeHit && !outlineHit)
                            { errors++; companionLineGeometryErrors++; CaptureRouteFinalFailure("stroke-contact-outside-outline"); }
                            // While the late line guard is on, a visible outline contact should
                            // not remain, so any such contact counts as an error.
                            if (outlineHit && !companionLateLineGuardOff)
                            { errors++; companionLineGeometryErrors++; CaptureRouteFinalFailure("visible-line-contact-after-late-line-guard"); }
                            // Logged once per wave, same-actor flag and contact combination, and
                            // only for pairs whose padded boxes overlap.
                            if (line && companionRouteFinalCaptured.Add(string.Format("line-quad/{0}/{1}/{2}/{3}/{4}", game.Wave, cue.Actor == leader.Actor, outlineHit, strokeHit, marginHit)))
                            {
                                DevelopmentCompanionRouteFinalCaptureFrame = Time.frameCount;
                                Debug.Log(string.Format("[CompanionLineGeometryTrace] first frame={0} locatorFrame={1} room={2} actor={3} root={4} stroke={5} language={6} screen={7}x{8} scale={9:F3} origin={10} end={11} clearanceBounds={12} outline=[{13}] strokeQuad=[{14}] aabbHit={15} outlineContact={16} strokeContact={17} clearanceQuadMargin={18} sameActor={19} witness=[{20}] afterMerge=True reservationRulesUnchanged=True readOnlyObservation=True pixelsCertified=False performanceBenchmark=False",
                                    Time.frameCount, companionRouteLocator.DevelopmentPlacementFrame, game.Wave,
                                    leader.Actor, leader.Root.GetInstanceID(), leader.Line.rectTransform.GetInstanceID(),
                                    GameLocalization.Code(GameLocalization.Current), Screen.width, Screen.height,
                                    EncounterCanvasScale, leader.Origin, leader.End, leader.ClearanceBounds,
                                    outlineQuad, strokeQuad, line, outlineHit, strokeHit, marginHit,
                                    cue.Actor == leader.Actor, FormatCueReservation(cue)));
                            }
                        }
                        // Cues that hit neither the badge box nor the line box are not logged as
                        // straight blocks.
                        if (!badge && !line) continue;
                        // This key ignores the hit type, so per wave only the first same-actor and
                        // the first other-actor straight block is logged.
                        string clearKey = string.Format("straight/{0}/{1}", game.Wave, cue.Actor == leader.Actor);
                        if (companionRouteFinalCaptured.Add(clearKey))
                        {
                            DevelopmentCompanionRouteFinalCaptureFrame = Time.frameCount;
                            Debug.Log(string.Format("[CompanionRouteFinalTrace] visible-straight frame={0} room={1} actor={2} bounds={3} badgeHit={4} lineHit={5} witness=[{6}] afterMerge=True conservativeRectangles=True readOnlyObservation=True optionalLineGuardSeparate=True performanceBenchmark=False",
                                Time.frameCount, game.Wave, leader.Actor, leader.ClearanceBounds, badge, line, FormatCueReservation(cue)));
                        }
                    }
                    // Straight-block counters count leaders, not cues, using the hits gathered
                    // over all cues.
                    if (straightBadge || straightLine) companionRouteVisibleStraightBlocks++;
                    if (straightBadge) companionRouteVisibleStraightBadgeBlocks++;
                    if (straightLine) companionRouteVisibleStraightLineBlocks++;
                    // With the late locator guard on, a remaining badge overlap counts as an
                    // error. It goes into errors only and not into companionLineGeometryErrors.
                    if (straightBadge && !companionLateLocatorGuardOff)
                    {
                        errors++; CaptureRouteFinalFailure("visible-line-overlaps-final-badge-after-guard");
                    }
                }
                // The total includes stale-slot errors and every geometry or guard error from both
                // passes.
                companionRouteFinalErrors += errors;
            }
        }
    }
}
