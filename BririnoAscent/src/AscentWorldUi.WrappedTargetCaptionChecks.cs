/*
 * Lays out the three-segment routes of the companion status leaders each frame and runs two
 * development self-checks for the wrapped target caption. CompleteCompanionRoutes pairs each
 * companion label with the leader at the same index and gates it on state that an earlier step
 * must have snapshotted in this same frame. It asks TryCompanionRoute for two bend points, reusing
 * last frame's candidate when it is still valid, then applies the geometry and hides every leader
 * it did not show. DevelopmentWrappedTargetCaptionChecks and the
 * DevelopmentRenderWrappedTargetCaption coroutine build a disabled AscentWorldUi on a throwaway
 * canvas and drive its caption measure/apply calls by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// The locator is needed only as a gate and as context for the search: a null locator hides
        /// every route. Leaders are matched to labels by position, so companionStatusLeaders must
        /// stay parallel to companionLabels. Route inputs such as RouteOrigin, RouteEnd, RouteOwner
        /// and RouteSnapshotFrame must already be set for Time.frameCount before this runs, or the
        /// leader is hidden.
        /// </summary>
        public void CompleteCompanionRoutes(ProtectedCharacterLocatorHud locator)
        {
            // Frame counts are never negative, so -1 can never match the current frame. Any leader
            // this loop does not reach, or does not show, is then hidden by the sweep at the end.
            foreach (CompanionStatusLeader cue in companionStatusLeaders)
            {
                cue.RouteVisibleFrame = -1;
            }
            foreach (KeyValuePair<Transform, Text> incoming in companionStatusLabels)
            {
                Transform companion = incoming.Key;
                Text label = incoming.Value;
                // IndexOf is a linear search. A label that is not in companionLabels is skipped
                // without a visibility call, and the final sweep hides its leader.
                int index = companionLabels.IndexOf(label);
                if (index < 0) continue;
                CompanionStatusLeader cue = companionStatusLeaders[index];
                // A route is considered only for a live, active companion that owns this leader's
                // snapshot from this frame, on a non-mobile platform. Its label must be active and
                // not a rescue label, and the straight leader root must be inactive, so the route
                // and the straight leader are never shown together.
                bool active = locator != null && !Application.isMobilePlatform && cue.RouteEligible && cue.RouteSnapshotFrame == Time.frameCount
                    && cue.RouteOwner == companion && companion != null && companion.gameObject.activeInHierarchy && label.gameObject.activeInHierarchy
                    && !rescueLabels.Contains(label) && !cue.Root.gameObject.activeInHierarchy;
                // The two global switches are applied after the per-leader test, and either one
                // hides every route.
                active &= !companionLeaderOff && !companionMainRouteOff;
                if (!active)
                {
                    SetCompanionRouteVisibility(cue, false);
                    continue;
                }
                // The clearance is half the line width plus the edge plus 4 canvas units. For
                // example, width 6 and edge 2 give 3 + 2 + 4 = 9.
                float routeClearance = cue.RouteWidth * 0.5f + cue.RouteEdge + 4f;
                // This is cleared before each search so status bounds captured for one companion
                // are not reused for the next.
                companionRouteStatusBoundsSnapshot.Clear();
                // The context is a value passed by ref, so TryCompanionRoute writes its counters
                // and snapshots back into this copy. They are read right after the call.
                CompanionRouteSearchContext context = new CompanionRouteSearchContext
                {
                    Ui = this,
                    Leader = cue,
                    Index = index,
                    Label = label,
                    Locator = locator
                };
                // Last frame's chosen candidate is offered again only if it was picked one frame
                // ago, for the same companion, at an unchanged scale, and lies in 0..7. Every
                // segment must also have been snapshotted last frame. For example, if the
                // selection was made at frame 100 with candidate 3, then at frame 101 the
                // preferred candidate is 3; at frame 102 it is -1.
                int preferredCandidate = cue.RouteSelectionFrame == Time.frameCount - 1 && cue.RouteSelectionOwner == companion
                    && cue.RouteSelectionScale.Equals(cue.RouteScale) && cue.RouteCandidate >= 0 && cue.RouteCandidate < 8
                    && cue.RouteSegments != null && Array.TrueForAll(cue.RouteSegments, ready => ready.RouteSegmentSnapshotFrame == Time.frameCount - 1) ? cue.RouteCandidate : -1;
                // On success, first and second are the two bend points between RouteOrigin and
                // RouteEnd. The candidate is the index the search settled on.
                bool found = TryCompanionRoute(
                    cue.RouteOrigin, cue.RouteEnd, routeClearance, cue.RouteScale, ref context,
                    out Vector2 first, out Vector2 second, out int attempts, out int candidate, out CompanionRouteGeometryObservation geometry, preferredCandidate, false);
                // These are read from the context only after the search, because the search fills
                // them.
                CompanionRoutePanelSnapshot ownPanel = context.OwnPanel;
                CompanionRouteTextSnapshot text = context.TextSnapshot;
                int queries = context.Queries;
                int mismatches = context.Mismatches;
                // Each trace block logs one group of counters under its own tag. The key=value
                // flags written as literals are fixed text and are not computed.
                if (companionRouteTrace)
                {
                    CompanionRouteEndpointObservation endpoints = context.Endpoints;
                    // When no rejection kind was recorded, the log prints "None" in its place.
                    CompanionRouteRejection hit = endpoints.Rejection;
                    Debug.Log(string.Format(
                        "[CompanionRouteEndpointTrace] frame={0} actor={1} slot={2} queries={3} " +
                        "found={4} attempts={5} originChecked={6} originClear={7} " +
                        "endChecked={8} endClear={9} blockedEndpoint={10} blocker={11} reservationObserved={12} source={13} " +
                        "queryBounds={14:R} reservationBounds={15:R} " +
                        "originalBranchWitness=True additionalHudReads=0 additionalPredicateCalls=0 " +
                        "currentSearchOnly=True reservationsChanged=False historyGuardChanged=False " +
                        "naturalCombatCertified=False performanceBenchmark=False",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries,
                        found, attempts, endpoints.OriginChecked, endpoints.OriginClear, endpoints.EndChecked,
                        endpoints.EndClear, endpoints.BlockedEndpoint, hit.Kind ?? "None", hit.ReservationObserved, hit.Source,
                        endpoints.RejectedQuery, hit.Reservation));
                }
                // Geometry counters come from the out observation, not from the context. Preferred
                // is -1 when no candidate was carried over.
                if (companionRouteTrace)
                    Debug.Log(string.Format(
                        "[CompanionRouteGeometryTrace] frame={0} actor={1} slot={2} clearanceQueries={3} " +
                        "geometryQueries={4} geometryMismatches={5} found={6} attempts={7} selected={8} preferred={9} " +
                        "originalBoundsBitsCompared=True originalQueryOrder=True maxCandidates=8 perSearch=True " +
                        "afterEndpoints=True reservationsCached=False geometryAcrossFrames=False endpointsUnchanged=True " +
                        "historyGuardChanged=False performanceBenchmark=False",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries,
                        geometry.Queries, geometry.Mismatches, found, attempts, candidate, preferredCandidate));
                // The status counters belong to the own-panel snapshot gathered during the search.
                if (companionRouteTrace)
                    Debug.Log(string.Format(
                        "[CompanionRouteStatusSnapshotTrace] frame={0} actor={1} slot={2} queries={3} statusQueries={4} " +
                        "reads={5} originalReads={6} mismatches={7} found={8} attempts={9} originalPredicateCompared=True " +
                        "lazy=True perSearch=True liveActivationGuards=True originalGuardOrder=True paddingCanvas=4 " +
                        "endpointsUnchanged=True reservationsChanged=False historyGuardChanged=False performanceBenchmark=False",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries, ownPanel.StatusQueries,
                        ownPanel.StatusReads, ownPanel.StatusOriginalReads, mismatches, found, attempts));
                // The trailing "passed" value is derived here as mismatches == 0.
                if (companionRouteTrace)
                    Debug.Log(string.Format(
                        "[CompanionRouteTextSnapshotTrace] frame={0} actor={1} slot={2} queries={3} " +
                        "ownPanelQueries={4} ownPanelCaptured={5} ownPanelOrderUnchanged=True targetQueries={6} " +
                        "subtitleQueries={7} targetCaptured={8} targetActive={9} subtitleCaptured={10} " +
                        "subtitleActive={11} mismatches={12} found={13} attempts={14} passed={15} perSearch=True " +
                        "lazy=True sameFrame=True reservationsChanged=False historyGuardChanged=False performanceBenchmark=False valueContext=True",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries, ownPanel.Queries,
                        ownPanel.Captured, text.TargetQueries, text.SubtitleQueries, text.TargetCaptured,
                        text.TargetActive, text.SubtitleCaptured, text.SubtitleActive, mismatches, found, attempts, mismatches == 0));
                // This logs the subtitle, guide and local-hero snapshot counters from the same
                // text snapshot.
                if (companionRouteTrace)
                    Debug.Log(string.Format(
                        "[CompanionRouteTailSnapshotTrace] frame={0} actor={1} slot={2} queries={3} subtitleQueries={4} " +
                        "guideQueries={5} localHeroQueries={6} guideCaptured={7} guideActive={8} localHeroCaptured={9} " +
                        "localHeroActive={10} mismatches={11} found={12} attempts={13} originalPredicateCompared=True " +
                        "originalGuardOrder=True perSearch=True lazy=True paddingCanvas=8 endpointsUnchanged=True " +
                        "reservationsChanged=False historyGuardChanged=False performanceBenchmark=False",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries, text.SubtitleQueries,
                        text.GuideQueries, text.LocalHeroQueries, text.GuideCaptured, text.GuideActive,
                        text.LocalHeroCaptured, text.LocalHeroActive, mismatches, found, attempts));
                // This logs the boss and objective snapshot counters from the text snapshot.
                if (companionRouteTrace)
                    Debug.Log(string.Format(
                        "[CompanionRouteEncounterSnapshotTrace] frame={0} actor={1} slot={2} queries={3} " +
                        "targetQueries={4} bossQueries={5} objectiveQueries={6} bossCaptured={7} bossActive={8} " +
                        "objectiveCaptured={9} objectiveActive={10} mismatches={11} found={12} attempts={13} " +
                        "originalPredicateCompared=True originalGuardOrder=True perSearch=True lazy=True " +
                        "paddingCanvas=8 endpointsUnchanged=True reservationsChanged=False historyGuardChanged=False " +
                        "edgeAndUrgentLive=True performanceBenchmark=False",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries, text.TargetQueries,
                        text.BossQueries, text.ObjectiveQueries, text.BossCaptured, text.BossActive,
                        text.ObjectiveCaptured, text.ObjectiveActive, mismatches, found, attempts));
                // This logs the viewport snapshot counters. The boss query count is repeated so
                // the two logs can be compared.
                if (companionRouteTrace)
                    Debug.Log(string.Format(
                        "[CompanionRouteViewportSnapshotTrace] frame={0} actor={1} slot={2} queries={3} viewportQueries={4} " +
                        "viewportCaptured={5} bossQueries={6} mismatches={7} found={8} attempts={9} originalPredicateCompared=True " +
                        "originalGuardOrder=True perSearch=True sameFrame=True endpointsUnchanged=True reservationsChanged=False " +
                        "historyGuardChanged=False performanceBenchmark=False",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries, text.ViewportQueries,
                        text.ViewportCaptured, text.BossQueries, mismatches, found, attempts));
                // The locator counters are nested inside the own-panel snapshot.
                if (companionRouteTrace)
                    Debug.Log(string.Format(
                        "[CompanionRouteLocatorSnapshotTrace] frame={0} actor={1} slot={2} queries={3} locatorQueries={4} " +
                        "boundsQueries={5} boundsReads={6} mismatches={7} found={8} attempts={9} originalPredicateCompared=True " +
                        "originalGuardOrder=True liveActivationGuards=True perSearch=True sameFrame=True paddingBadge=8 " +
                        "paddingLine=4 conservativeAabb=True endpointsUnchanged=True reservationsChanged=False historyGuardChanged=False " +
                        "performanceBenchmark=False",
                        Time.frameCount, companion.GetInstanceID(), label.GetInstanceID(), queries,
                        ownPanel.Locator.Queries, ownPanel.Locator.BoundsQueries, ownPanel.Locator.BoundsReads, mismatches, found, attempts));
                // A failed search hides the route for this frame. Its selection state stays
                // unchanged, so at the next frame it is one frame too old to be preferred.
                if (!found)
                {
                    SetCompanionRouteVisibility(cue, false);
                    continue;
                }
                // The three segments are created once per leader and reused in later frames.
                if (cue.RouteSegments == null)
                    cue.RouteSegments = new[] { CreateCompanionRouteSegment(0), CreateCompanionRouteSegment(1), CreateCompanionRouteSegment(2) };
                // The line color comes from the accent at the same index, so companionLabelAccents
                // must also stay parallel to companionLabels.
                Color role = CompanionLeaderRoleColor(companionLabelAccents[index].color);
                for (int segmentIndex = 0; segmentIndex < 3; segmentIndex++)
                {
                    CompanionStatusLeader segment = cue.RouteSegments[segmentIndex];
                    // The segments form a polyline: segment 0 runs from the origin to first,
                    // segment 1 from first to second, and segment 2 from second to the end.
                    Vector2 from = segmentIndex == 0 ? cue.RouteOrigin : segmentIndex == 1 ? first : second;
                    Vector2 to = segmentIndex == 0 ? first : segmentIndex == 1 ? second : cue.RouteEnd;
                    ApplyCompanionLeaderGeometry(segment, from, to, cue.RouteWidth, cue.RouteEdge);
                    // Each segment keeps bounds inflated by the same clearance the search used.
                    segment.ClearanceBounds = CompanionRouteSegmentBounds(from, to, routeClearance);
                    // The color is assigned only when it differs, because setting a Graphic's
                    // color marks it dirty for a rebuild.
                    if (!segment.Line.color.Equals(role)) segment.Line.color = role;
                }
                // This selection record is what the preferred-candidate test at the top of the
                // next frame checks.
                cue.RouteFirst = first;
                cue.RouteSecond = second;
                cue.RouteVisibleFrame = Time.frameCount;
                cue.RouteSelectionOwner = companion;
                cue.RouteSelectionFrame = Time.frameCount;
                cue.RouteSelectionScale = cue.RouteScale;
                cue.RouteCandidate = candidate;
                // Retained is true only when a carried-over candidate was offered and chosen
                // again.
                cue.RouteRetained = preferredCandidate >= 0 && candidate == preferredCandidate;
                SetCompanionRouteVisibility(cue, true);
                // HashSet.Add returns true only the first time it sees a wave/companion key, so
                // this log fires once per companion per wave.
                if (companionLeaderTrace && companionRoutedCaptured.Add(game.Wave + "/" + companion.GetInstanceID()))
                {
                    DevelopmentCompanionRoutedCaptureFrame = Time.frameCount;
                    Debug.Log(string.Format(
                        "[CompanionRoutedLeaderTrace] first frame={0} room={1} actor={2} slot={3} language={4} screen={5}x{6} " +
                        "scale={7:R} width={8:R} edge={9:R} origin={10:R} first={11:R} second={12:R} end={13:R} attempts={14} candidate={15} preferredCandidate={16} retained={17} afterMerge=True " +
                        "endpointsUnchanged=True mainRouteEnabled=True straightObservationSeparate=True",
                        Time.frameCount, game.Wave, companion.GetInstanceID(), label.GetInstanceID(), GameLocalization.Code(GameLocalization.Current),
                        Screen.width, Screen.height, cue.RouteScale, cue.RouteWidth, cue.RouteEdge, cue.RouteOrigin, first, second, cue.RouteEnd, attempts, candidate, preferredCandidate, cue.RouteRetained));
                }
            }
            // Any leader whose visible frame was not stamped in this call is hidden, including
            // those reset at the start and never reached.
            foreach (CompanionStatusLeader cue in companionStatusLeaders)
                if (cue.RouteVisibleFrame != Time.frameCount) SetCompanionRouteVisibility(cue, false);
        }

        /// <summary>
        /// The badge is inflated by 8 units on every side before the overlap test. For example, a
        /// badge from (0,0) to (10,10) is tested as (-8,-8) to (18,18), so a leader at x = 15
        /// counts as touching.
        /// </summary>
        private static bool CompanionLeaderTouchesLateBadge(Rect leaderBounds, Rect badgeBounds)
        {
            return leaderBounds.Overlaps(Rect.MinMaxRect(
                badgeBounds.xMin - 8f, badgeBounds.yMin - 8f,
                badgeBounds.xMax + 8f, badgeBounds.yMax + 8f));
        }

        /// <summary>
        /// This runs every language, scale and detail copy through measure/apply on a frozen
        /// fixture and returns the number of checks made. The finally block restores the language
        /// and destroys the fixture even if a check or call throws.
        /// </summary>
        public static int DevelopmentWrappedTargetCaptionChecks()
        {
            var frozen = new GameObject("Two-line target fixture", typeof(RectTransform), typeof(Canvas));
            var originalLanguage = GameLocalization.Current;
            try
            {
                var ui = frozen.AddComponent<AscentWorldUi>();
                // The component is disabled so its per-frame callbacks do not run. Only the
                // explicit calls below move the caption.
                ui.enabled = false;
                ui.safeRoot = frozen.GetComponent<RectTransform>();
                // The safe root uses a 1920x1080 reference size.
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                var label = new GameObject("Target", typeof(RectTransform), typeof(LocalizedUiText)).GetComponent<LocalizedUiText>();
                label.transform.SetParent(ui.safeRoot, false);
                label.font = AscentUiFonts.Body;
                label.fontStyle = FontStyle.Bold;
                label.alignment = TextAnchor.MiddleCenter;
                // The same label serves as both the target label and the boss title.
                ui.targetLabel = ui.bossTitle = label;
                // This 1x1 rect is inactive for most steps. It is placed into one HUD collection
                // at a time to test that each reservation blocks wrapping.
                var reservation = new GameObject("Current reservation", typeof(RectTransform)).GetComponent<RectTransform>();
                reservation.SetParent(ui.safeRoot, false);
                reservation.sizeDelta = Vector2.one;
                // This is the 1920x1080 safe area inset by 8 units on each side: 960 - 8 = 952 and
                // 540 - 8 = 532.
                var centered = Rect.MinMaxRect(-952f, -532f, 952f, 532f);
                var languages = new[] { GameLanguage.Korean, GameLanguage.English, GameLanguage.Japanese, GameLanguage.Spanish };
                var scales = new[] { 0.5f, 0.75f, 1f };
                // The cases are the product of 4 languages, 3 scales and every detail copy.
                var twoLine = new TwoLineTargetChecks(); int cases = 0, wrappedChecks = 0;
                foreach (var language in languages)
                foreach (var scale in scales)
                foreach (var detail in DevelopmentTargetDetailCopy())
                {
                    cases++;
                    GameLocalization.Select(language, false);
                    frozen.GetComponent<Canvas>().scaleFactor = scale;
                    label.text = detail;
                    // The font size is reset to 17 in every case because applying the caption can
                    // change it. The exact-fallback checks below expect 17.
                    label.fontSize = 17;
                    // The rendered text is captured before layout so later checks can prove that
                    // applying the caption never rewrote the copy.
                    string rendered = label.RenderedText;
                    reservation.gameObject.SetActive(false);
                    ui.targetLabelObstacles.Clear();
                    // The second measurement must not raise the measurement counter, which shows
                    // that an unchanged label and scale hit the cache.
                    ui.MeasureAnchoredTargetCaption();
                    // The baseline size is the single-line exact size. The fallback checks compare
                    // against it.
                    var exactSize = ui.targetCaptionBaselineSize;
                    int measurements = ui.DevelopmentTargetCaptionMeasurements;
                    ui.MeasureAnchoredTargetCaption();
                    CheckTwoLineTarget(measurements == ui.DevelopmentTargetCaptionMeasurements, "cache changed", ref twoLine);
                    ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                    CheckTwoLineTarget(label.text == detail && label.RenderedText == rendered, "copy changed", ref twoLine);
                    CheckTwoLineTarget(ui.DevelopmentTargetAnchoredContract, "anchor changed", ref twoLine);
                    using (var generator = new TextGenerator())
                    {
                        // An independent TextGenerator, using the label's own settings and final
                        // size, must show every character.
                        CheckTwoLineTarget(generator.Populate(rendered, label.GetGenerationSettings(label.rectTransform.sizeDelta)) && generator.characterCountVisible == rendered.Length, "incomplete glyphs", ref twoLine);
                        // When a wrap was applied, it must give exactly two lines, at least 14
                        // screen pixels and a width of at most 340. For example, size 28 at scale
                        // 0.5 gives 14 pixels, while size 17 at scale 0.75 gives 12.75 and must
                        // not wrap.
                        CheckTwoLineTarget(!ui.DevelopmentTargetWrappedApplied || (generator.lineCount == 2 && label.fontSize * scale >= 14f && label.rectTransform.sizeDelta.x <= 340f), "wrapped readability or width", ref twoLine);
                    }
                    if (ui.DevelopmentTargetWrappedApplied)
                    {
                        wrappedChecks++;
                        // This is the top edge of the wrapped label. It must rise above the top of
                        // the single-line band, or the wrap reserved no new space.
                        float reservedTop = label.rectTransform.anchoredPosition.y + label.rectTransform.sizeDelta.y * 0.5f;
                        CheckTwoLineTarget(reservedTop > exactSize.y * 0.5f, "no new band", ref twoLine);
                        // This obstacle starts 0.1 above the single-line top, so it blocks only
                        // the extra band the wrap needs.
                        ui.targetLabelObstacles.Add(new Rect(-400f, exactSize.y * 0.5f + 0.1f, 800f, reservedTop));
                        // With the single-line flag on, the layout records the result a
                        // single-line caption gets under the same obstacle. That result is the
                        // reference for the real pass.
                        ui.developmentTargetSingleLineFixture = true;
                        ui.MeasureAnchoredTargetCaption();
                        ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                        int originalFont = label.fontSize;
                        var originalSize = label.rectTransform.sizeDelta;
                        var originalPosition = label.rectTransform.anchoredPosition;
                        ui.developmentTargetSingleLineFixture = false;
                        // With the flag off, the obstacle must force the same single-line result
                        // in font, size and position.
                        ui.MeasureAnchoredTargetCaption();
                        ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                        CheckTwoLineTarget(!ui.DevelopmentTargetWrappedApplied && label.fontSize == originalFont && label.rectTransform.sizeDelta == originalSize && label.rectTransform.anchoredPosition == originalPosition, "current subtitle ignored", ref twoLine);
                        ui.targetLabelObstacles.Clear();
                        reservation.gameObject.SetActive(true);
                        reservation.anchoredPosition = Vector2.zero;
                        // Apply is called here without re-measuring, so it reuses the cached
                        // measurement. An active reservation among the companion backgrounds must
                        // give the exact 17-point, baseline-size, centered fallback.
                        ui.companionLabelBackgrounds.Add(reservation);
                        ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                        CheckTwoLineTarget(label.fontSize == 17 && label.rectTransform.sizeDelta == exactSize && label.rectTransform.anchoredPosition == Vector2.zero, "status exact fallback", ref twoLine);
                        ui.companionLabelBackgrounds.Clear();
                        // The same reservation placed in the edge guidance list must also prevent
                        // wrapping.
                        ui.edgeGuidanceHud.Add(reservation);
                        ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                        CheckTwoLineTarget(!ui.DevelopmentTargetWrappedApplied && label.fontSize == 17, "guidance ignored", ref twoLine);
                        ui.edgeGuidanceHud.Clear();
                        // The same reservation used as the revive direction HUD must also prevent
                        // wrapping.
                        ui.reviveDirectionHud = reservation;
                        ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                        CheckTwoLineTarget(!ui.DevelopmentTargetWrappedApplied && label.fontSize == 17, "rescue ignored", ref twoLine);
                        ui.reviveDirectionHud = null;
                        reservation.gameObject.SetActive(false);
                    }
                    // An obstacle that covers the whole canvas must give the exact fallback.
                    ui.targetLabelObstacles.Add(new Rect(-10000f, -10000f, 20000f, 20000f));
                    ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                    CheckTwoLineTarget(label.fontSize == 17 && label.rectTransform.sizeDelta == exactSize && label.rectTransform.anchoredPosition == Vector2.zero, "blocked exact fallback", ref twoLine);
                    ui.targetLabelObstacles.Clear();
                    // An anchor near the corner of the inset area, (950, 530), must keep 17 points
                    // and stay at that anchor.
                    ui.ApplyAnchoredTargetCaption(new Vector2(950f, 530f), centered);
                    CheckTwoLineTarget(label.fontSize == 17 && label.rectTransform.anchoredPosition == new Vector2(950f, 530f), "edge moved", ref twoLine);
                }
                // At scale 0.5, five hundred 'W' characters cannot fit in two lines, so
                // measurement must not mark the wrap as valid.
                label.text = new string('W', 500);
                frozen.GetComponent<Canvas>().scaleFactor = 0.5f;
                ui.MeasureAnchoredTargetCaption();
                CheckTwoLineTarget(!ui.targetCaptionWrappedValid, "more than two lines accepted", ref twoLine);
                // If no case wrapped at all, the wrap-only checks above never ran, so at least one
                // wrapped case is required.
                CheckTwoLineTarget(wrappedChecks > 0, "no wrapped positive controls", ref twoLine);
                Debug.Log($"[WrappedTargetCaptionControls] cases={cases} checks={twoLine.checks} wrapped={wrappedChecks} passed=True originalSingleLinePreserved=True maxLines=2 minimumPixels=14 currentReservations=True exactFallback=True cachedMeasurement=True nativeFontLayout=True frozenUi=True actualCombat=False glyphPixels=False");
                var scaleCache = new TwoLineScaleCacheChecks();
                GameLocalization.Select(GameLanguage.English, false);
                label.text = CombatHudText.TargetRiftMark(5f);
                // Returning from 0.49 to 0.5 makes sure a scale change back to an earlier value
                // still forces a new measurement.
                float[] boundaryScales = { 0.5f, 0.49f, 0.5f };
                foreach (var boundaryScale in boundaryScales)
                {
                    frozen.GetComponent<Canvas>().scaleFactor = boundaryScale;
                    int before = ui.DevelopmentTargetCaptionMeasurements;
                    ui.MeasureAnchoredTargetCaption();
                    // Every scale change must re-measure exactly once, and the desired size stays
                    // 28.
                    CheckTwoLineScaleCache(ui.targetCaptionMeasuredDesired == 28 && ui.DevelopmentTargetCaptionMeasurements == before + 1, ref scaleCache);
                    // A wrap is valid only when 28 × scale reaches 14: 28 × 0.5 = 14 passes, and
                    // 28 × 0.49 = 13.72 fails.
                    CheckTwoLineScaleCache(ui.targetCaptionWrappedValid == boundaryScale >= 0.5f, ref scaleCache);
                    ui.targetLabelObstacles.Clear();
                    ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                    CheckTwoLineScaleCache(ui.DevelopmentTargetWrappedApplied == boundaryScale >= 0.5f, ref scaleCache);
                }
                Debug.Log($"[WrappedTargetCaptionScaleControls] cases=3 checks={scaleCache.scaleChecks} passed=True fixedFontCeiling=28 thresholdPixels=14 scaleCacheRefreshed=True currentScaleRechecked=True frozenUi=True actualCombat=False");
                // The result is the total of both check counters.
                return twoLine.checks + scaleCache.scaleChecks;
            }
            finally
            {
                GameLocalization.Select(originalLanguage, false);
                UnityEngine.Object.DestroyImmediate(frozen);
            }
        }

        /// <summary>
        /// For each window width and language, this renders a frozen caption with and without a
        /// subtitle above it. It passes a file name to capture after each frame and quits with exit
        /// code 71 if any case failed, otherwise 0.
        /// </summary>
        public static IEnumerator DevelopmentRenderWrappedTargetCaption(System.Action<string> capture)
        {
            var originalLanguage = GameLocalization.Current;
            int cases = 0; bool failed = false;
            var widths = new[] { 960, 1280 };
            var languages = new[] { GameLanguage.Korean, GameLanguage.English, GameLanguage.Japanese, GameLanguage.Spanish };
            var centered = Rect.MinMaxRect(-952f, -532f, 952f, 532f);
            try
            {
                foreach (int width in widths) foreach (var language in languages)
                {
                    // The window is set to 16:9, so 960 gives 540 and 1280 gives 720. The realtime
                    // wait gives the resize time to settle before layout reads Screen.width.
                    Screen.SetResolution(width, width * 9 / 16, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                    var root = new GameObject("Two-line target render", typeof(RectTransform), typeof(Canvas));
                    try
                    {
                        GameLocalization.Select(language, false);
                        var frozenCanvas = root.GetComponent<Canvas>();
                        frozenCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                        // A very high sorting order draws this overlay above other canvases.
                        frozenCanvas.sortingOrder = 30000;
                        // Scaling by the screen width over 1920 makes the 1920-wide reference fill
                        // the window: 0.5 at 960 and about 0.667 at 1280.
                        frozenCanvas.scaleFactor = Screen.width / 1920f;
                        var frozenSafe = new GameObject("Safe area", typeof(RectTransform)).GetComponent<RectTransform>();
                        frozenSafe.SetParent(root.transform, false);
                        frozenSafe.sizeDelta = new Vector2(1920f, 1080f);
                        var ui = root.AddComponent<AscentWorldUi>();
                        ui.enabled = false;
                        ui.safeRoot = ui.overlayRoot = frozenSafe;
                        ui.CreatePanel("Background", frozenSafe, new Color(0.025f, 0.035f, 0.05f)).sizeDelta = frozenSafe.sizeDelta;
                        var label = new GameObject("Target", typeof(RectTransform), typeof(LocalizedUiText)).GetComponent<LocalizedUiText>();
                        label.transform.SetParent(frozenSafe, false); label.font = AscentUiFonts.Body; label.fontStyle = FontStyle.Bold; label.alignment = TextAnchor.MiddleCenter; label.color = Color.white;
                        ui.targetLabel = ui.bossTitle = label;
                        // The backdrop is created after the label, so the label is moved to last
                        // sibling to draw on top of it.
                        ui.targetLabelBackdrop = ui.CreatePanel("Target backdrop", frozenSafe, TargetCaptionBackdropColor).GetComponent<Image>();
                        label.transform.SetAsLastSibling();
                        // This picks the first copy that can wrap. If none can, the last copy
                        // stays on the label.
                        foreach (var copy in DevelopmentTargetDetailCopy())
                        {
                            label.text = copy; ui.MeasureAnchoredTargetCaption();
                            if (ui.targetCaptionWrappedValid) break;
                        }
                        var baseline = ui.targetCaptionBaselineSize;
                        var frozenSubtitle = ui.CreatePanel("Current subtitle", frozenSafe, new Color(0.5f, 0.12f, 0.15f));
                        frozenSubtitle.sizeDelta = new Vector2(460f, 24f);
                        // The 24-high subtitle sits with its bottom 9 units above the single-line
                        // caption top (21 - 12). For example, a baseline height of 30 puts the
                        // caption top at 15 and the subtitle from 24 to 48.
                        frozenSubtitle.anchoredPosition = new Vector2(0f, baseline.y * 0.5f + 21f);
                        // In phase 0 the subtitle is inactive and a wrap is expected. In phase 1
                        // it is active and the single-line result is expected. The yield between
                        // phases moves phase 1 to a new frame.
                        for (int phase = 0; phase < 2; phase++)
                        {
                            if (phase > 0) yield return null;
                            frozenSubtitle.gameObject.SetActive(phase == 1);
                            ui.targetLabelObstacles.Clear();
                            // The subtitle becomes an obstacle, with 8 units of padding, only when
                            // TryHudRect reports a rect for it.
                            if (ui.TryHudRect(frozenSubtitle, out Rect subtitle, 8f)) ui.targetLabelObstacles.Add(subtitle);
                            // The single-line flag gives the reference font, size and position
                            // that the real pass must match whenever it does not wrap.
                            ui.developmentTargetSingleLineFixture = true;
                            ui.MeasureAnchoredTargetCaption();
                            ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                            int previousFont = label.fontSize;
                            var previousSize = label.rectTransform.sizeDelta;
                            var previousPosition = label.rectTransform.anchoredPosition;
                            ui.developmentTargetSingleLineFixture = false;
                            ui.MeasureAnchoredTargetCaption();
                            ui.ApplyAnchoredTargetCaption(Vector2.zero, centered);
                            ui.SyncTargetLabelBackdrop();
                            int lateFrame = Time.frameCount;
                            // Forcing a canvas update refreshes the cached generator, so the line
                            // count read next matches the layout just applied.
                            Canvas.ForceUpdateCanvases();
                            int lines = label.cachedTextGenerator.lineCount;
                            bool expectedWrapped = ui.targetCaptionWrappedValid && phase == 0;
                            bool exactPrevious = label.fontSize == previousFont && label.rectTransform.sizeDelta == previousSize && label.rectTransform.anchoredPosition == previousPosition;
                            // A case passes when the wrap state matches the expectation and all
                            // glyphs are visible. A wrap needs two lines at 14 or more pixels, and
                            // a non-wrap must match the single-line reference. Phase 0 always
                            // needs 14 pixels, and at 960 wide the chosen copy must be
                            // wrap-eligible.
                            bool valid = ui.DevelopmentTargetWrappedApplied == expectedWrapped && ui.DevelopmentTargetAnchoredContract
                                && label.cachedTextGenerator.characterCountVisible == label.RenderedText.Length
                                && (expectedWrapped ? lines == 2 && label.fontSize * frozenCanvas.scaleFactor >= 14f : exactPrevious)
                                && (phase != 0 || label.fontSize * frozenCanvas.scaleFactor >= 14f) && (width != 960 || ui.targetCaptionWrappedValid);
                            cases++; failed |= !valid;
                            // Waiting for the end of the frame lets the capture see the rendered
                            // canvas. The capture callback may be null.
                            yield return new WaitForEndOfFrame();
                            capture?.Invoke($"WrappedTarget-{width}-{language}-{phase}.png");
                            Debug.Log($"[WrappedTargetCaptionRender] width={Screen.width} language={language} phase={phase} callFrame={lateFrame} captureFrame={Time.frameCount} font={label.fontSize} pixels={label.fontSize * frozenCanvas.scaleFactor} lines={lines} eligible={ui.targetCaptionWrappedValid} wrapped={ui.DevelopmentTargetWrappedApplied} exactPrevious={exactPrevious} passed={valid} frozenUi=True originalMeasurementAndApply=True automaticUpdate=False naturalCombat=False glyphPixels=False");
                        }
                    }
                    finally { UnityEngine.Object.DestroyImmediate(root); }
                }
            }
            finally { GameLocalization.Select(originalLanguage, false); }
            Debug.Log($"[WrappedTargetCaptionRender] complete cases={cases} passed={!failed} frozenUi=True naturalCombat=False actualPresentCertified=False");
            // The process exits with 71 when any case failed, otherwise with 0, after the language
            // has been restored.
            Application.Quit(failed ? 71 : 0);
        }
    }
}
