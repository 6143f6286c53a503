/*
 * Development self-checks for companion route placement. Each public method builds synthetic
 * inputs and compares a prepared, cached or snapshot code path against a direct reference
 * computation on the same inputs. Every comparison goes through a Check* helper that updates a
 * counter struct passed by ref. Each method then logs a summary line and returns its check count.
 * Three methods build a throwaway Canvas hierarchy with a disabled AscentWorldUi and destroy it in
 * a finally block. The text-snapshot method adds the tail-snapshot count, which in turn adds the
 * encounter-snapshot count, so calling the first runs all three.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Key = UnityEngine.InputSystem.Key;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        // Development-only value-context control over representative and invalid route inputs.
        public static int DevelopmentCompanionRouteValueContextChecks()
        {
            // Accumulator passed by ref into every CompareRouteValueContext call. The grid below
            // makes 3 scales × 11 margins × 6 modes = 198 calls before the invalid-input cases.
            var comparison = new RouteValueContextComparison();
            foreach (float scale in new[] { 0.5f, 1f, 1.5f })
                for (int margin = -2; margin <= 8; margin++)
                    for (int mode = 0; mode <= 5; mode++)
                    {
                        // Mode 5 sets the end equal to the origin, which makes the route
                        // zero-length. Every other mode uses the vertical span from (0,-100) to
                        // (0,96).
                        Vector2 o = new Vector2(0f, -100f), e = mode == 5 ? o : new Vector2(0f, 96f);
                        // Predicate by mode: 1 rejects any rectangle containing the origin, 2
                        // rejects any containing the end, 3 accepts only heights under 100, and 4
                        // accepts only centres at x ≥ 0. Modes 0 and 5 fall through `mode != 4`
                        // and accept everything. The lambda captures the loop variables o, e and
                        // mode, which are declared inside the loop body, so each call sees its own
                        // values.
                        CompareRouteValueContext(o, e, 8f, scale, margin, r => mode == 1 ? !r.Contains(o) : mode == 2 ? !r.Contains(e) :
                            mode == 3 ? r.height < 100f : mode != 4 || r.center.x >= 0f, ref comparison);
                    }
            // The same endpoints as the grid, reused so that each call below changes exactly one
            // argument to an invalid value.
            Vector2 ref0 = new Vector2(0f, -100f), ref1 = new Vector2(0f, 96f);
            // The cases from here on feed NaN, infinity, zero or negative values into the
            // endpoints, padding and scale. Their predicate accepts everything, so these only show
            // that invalid input passes through CompareRouteValueContext without throwing.
            CompareRouteValueContext(new Vector2(float.NaN, 0f), ref1, 8f, 1f, -1, _ => true, ref comparison);
            // The remaining calls keep the margin at -1 and change one of: end, padding (third
            // argument) or scale (fourth argument).
            CompareRouteValueContext(ref0, new Vector2(float.PositiveInfinity, 0f), 8f, 1f, -1, _ => true, ref comparison);
            CompareRouteValueContext(ref0, ref1, float.NaN, 1f, -1, _ => true, ref comparison);
            CompareRouteValueContext(ref0, ref1, 8f, float.PositiveInfinity, -1, _ => true, ref comparison);
            CompareRouteValueContext(ref0, ref1, 0f, 1f, -1, _ => true, ref comparison);
            CompareRouteValueContext(ref0, ref1, -1f, 1f, -1, _ => true, ref comparison);
            CompareRouteValueContext(ref0, ref1, 8f, 0f, -1, _ => true, ref comparison);
            CompareRouteValueContext(ref0, ref1, 8f, -1f, -1, _ => true, ref comparison);
            // Only cases and checks are formatted in. The remaining key=value pairs are fixed
            // text.
            Debug.Log(string.Format("[CompanionRouteValueContextControls] cases={0} checks={1} passed=True originalDelegateSearch=True querySequenceExact=True maxCandidates=8 endpointsUnchanged=True syntheticUi=True actualCombat=False performanceBenchmark=False", comparison.cases, comparison.checks));
            // Returns the check count so a caller can sum results across control methods.
            return comparison.checks;
        }

        // Development-only route-geometry control: prepared values are compared with the retained
        // original segment formulas and the same ordered delegate search on representative inputs.
        public static int DevelopmentCompanionRouteGeometryChecks()
        {
            // cases, boundsCompared and searches count loop iterations. They are asserted against
            // exact totals near the end, which proves every grid ran fully.
            var checks = new RouteImmutableGeometryChecks(); int cases = 0, boundsCompared = 0, searches = 0;
            // Origins and targets are paired by index. The pairs include signed zeros
            // (0,-0)/(-0,0), ±1e20 magnitudes and float.MaxValue, so overflow and sign-of-zero
            // behaviour is exercised.
            Vector2[] representativeOrigins = { new Vector2(0f, -100f), new Vector2(-173.125f, 80f), new Vector2(17.5f, 0f), new Vector2(0f, -0f), new Vector2(1e20f, -1e20f), new Vector2(float.MaxValue, 1f) };
            Vector2[] representativeTargets = { new Vector2(0f, 96f), new Vector2(94.875f, -55.25f), new Vector2(-43.75f, -0f), new Vector2(-0f, 0f), new Vector2(-1e20f, 1e20f), new Vector2(0f, 2f) };
            // First grid: 6 fixtures × 5 marker values × 3 paddings = 90 cases. With marker
            // float.Epsilon, 24/marker overflows to infinity, and padding float.MaxValue pushes
            // the bounds arithmetic to overflow as well.
            for (int fixture = 0; fixture < representativeOrigins.Length; fixture++)
            foreach (float marker in new[] { 0.1f, 0.5f, 1f, 1.5f, float.Epsilon })
            foreach (float padding in new[] { 0.25f, 8f, float.MaxValue })
            {
                cases++;
                Vector2 origin = representativeOrigins[fixture], target = representativeTargets[fixture];
                // Geometry is built once per case and then queried at eight different lane x
                // values. The prepared rectangles must therefore depend only on origin, target and
                // padding, not on x.
                CompanionRouteGeometry geometry = new CompanionRouteGeometry(origin, target, padding);
                for (int offset = 0; offset < 8; offset++)
                {
                    // Lanes alternate sides and widen every two offsets. With marker 0.5 the eight
                    // x offsets from origin.x are -48, 48, -96, 96, -144, 144, -192, 192.
                    float x = origin.x + (offset / 2 + 1) * 24f / marker *
                        (offset % 2 == 0 ? -1f : 1f);
                    // The lane is three segments: origin → middle (horizontal at origin.y), middle
                    // → last (vertical at x), and last → target (horizontal at target.y).
                    Vector2 middle = new Vector2(x, origin.y), last = new Vector2(x, target.y);
                    // Each prepared segment rectangle must match what CompanionRouteSegmentBounds
                    // builds from the explicit corner points with the same padding.
                    CheckRouteImmutableGeometry(DevelopmentRouteBoundsBitsEqual(geometry.First(x), CompanionRouteSegmentBounds(origin, middle,
                            padding)), ref checks);
                    CheckRouteImmutableGeometry(DevelopmentRouteBoundsBitsEqual(geometry.Middle(x), CompanionRouteSegmentBounds(middle, last,
                            padding)), ref checks);
                    CheckRouteImmutableGeometry(DevelopmentRouteBoundsBitsEqual(geometry.Last(x), CompanionRouteSegmentBounds(last,
                            target, padding)), ref checks);
                    // Three comparisons per offset: 90 cases × 8 offsets × 3 = 2160, the total
                    // asserted later.
                    boundsCompared += 3;
                }
            }
            // Second grid: 3 fixtures × 3 scales × 2 paddings × 11 margins × 8 modes = 1584
            // searches. Mode 7 reaches the default branch of Observe and rejects every query.
            for (int fixture = 0; fixture < 3; fixture++)
            foreach (float scale in new[] { 0.5f, 1f, 1.5f })
            foreach (float padding in new[] { 0.25f, 8f })
            for (int margin = -2; margin <= 8; margin++)
            for (int mode = 0; mode < 8; mode++)
            {
                searches++;
                Vector2 origin = representativeOrigins[fixture], target = representativeTargets[fixture];
                // Shared query counter captured by both predicates. It is reset to 0 before the
                // second search so that both searches number their queries from 1.
                int query = 0;
                List<Rect> originalQueries = new List<Rect>();
                // Reference search through the plain-delegate overload. Every rectangle it asks
                // about is appended to originalQueries in order.
                bool original = TryCompanionRoute(origin, target, padding, scale, r => {
                    originalQueries.Add(r); return Observe(r, mode, ref query); }, out Vector2 originalFirst, out Vector2 originalSecond,
                    out int originalAttempts, out int originalSelected, margin);
                query = 0;
                // Simple.Queries starts empty and is compared entry by entry against
                // originalQueries below. The prepared search must fill it in the same order.
                DevelopmentRecordedRouteClearance simple = new DevelopmentRecordedRouteClearance {
                    Predicate = r => Observe(r, mode, ref query), Queries = new List<Rect>() };
                // This is the prepared-geometry search, given the same predicate. Its results,
                // attempt count, selected lane and full query list must equal the reference exactly.
                bool prepared = TryCompanionRoute(origin, target, padding, scale, ref simple, out Vector2 preparedFirst, out Vector2 preparedSecond,
                    out int preparedAttempts, out int preparedSelected, out CompanionRouteGeometryObservation preparedObservation,
                    margin, true);
                // Outcome, both waypoints, attempt count and selected lane must all match the
                // reference; the waypoints are compared with VectorBitsEqual.
                CheckRouteImmutableGeometry(prepared == original, ref checks);
                CheckRouteImmutableGeometry(VectorBitsEqual(preparedFirst, originalFirst), ref checks);
                CheckRouteImmutableGeometry(VectorBitsEqual(preparedSecond, originalSecond), ref checks);
                CheckRouteImmutableGeometry(preparedAttempts == originalAttempts, ref checks);
                CheckRouteImmutableGeometry(preparedSelected == originalSelected, ref checks);
                // The query lists must have equal length before the pairwise loop, so a prepared
                // search that asks extra rectangles at the end also fails.
                CheckRouteImmutableGeometry(simple.Queries.Count == originalQueries.Count, ref checks);
                for (int i = 0; i < originalQueries.Count; i++) CheckRouteImmutableGeometry(DevelopmentRouteBoundsBitsEqual(simple.Queries[i], originalQueries[i]), ref checks);
                // The observation must report no mismatches and a query count two below the
                // recorded list, floored at zero. For example, 5 recorded rectangles expect 3, and
                // 1 recorded rectangle expects 0.
                CheckRouteImmutableGeometry(preparedObservation.Mismatches == 0 && preparedObservation.Queries == Mathf.Max(0, simple.Queries.Count - 2), ref checks);
            }
            // Reversed pair with padding 0.5: the route starts at (94.875,-55.25). First(42)
            // therefore covers a segment running toward smaller x, from 94.875 to 42 at y =
            // -55.25.
            CompanionRouteGeometry negative = new CompanionRouteGeometry(representativeTargets[1], representativeOrigins[1], 0.5f);
            CheckRouteImmutableGeometry(DevelopmentRouteBoundsBitsEqual(negative.First(42f), CompanionRouteSegmentBounds(representativeTargets[1],
                new Vector2(42f, representativeTargets[1].y), 0.5f)), ref checks);
            // Exact iteration totals from the three grids: 90 cases, 2160 bounds and 1584
            // searches.
            CheckRouteImmutableGeometry(cases == 90 && boundsCompared == 2160 && searches == 1584, ref checks);
            Debug.Log(string.Format("[CompanionRouteGeometryControls] cases={0} boundsCompared={1} searches={2} checks={3} passed=True originalBoundsBitsCompared=True originalDelegateSearch=True querySequenceExact=True signedZeroAndOverflow=True maxCandidates=8 perSearch=True afterEndpoints=True reservationsCached=False geometryAcrossFrames=False endpointsUnchanged=True actualCombat=False performanceBenchmark=False", cases, boundsCompared, searches, checks.checks));
            return checks.checks;
            // Each mode answers from the rectangle or from its place in the query order, so both
            // searches must ask the same rectangles in the same order to agree.
            static bool Observe(Rect rectangle, int mode, ref int query)
            {
                // The counter is incremented before the switch, so the first query of a search
                // sees 1.
                query++;
                // Mode 1 rejects only the first query, 2 only the second, 3 the first four, and 4
                // every third. Mode 5 rejects centres left of x = 0, and mode 6 rejects heights of
                // 100 or more.
                switch (mode)
                {
                    case 0: return true;
                    case 1: return query != 1;
                    case 2: return query != 2;
                    case 3: return query > 4;
                    case 4: return query % 3 != 0;
                    case 5: return rectangle.center.x >= 0f;
                    case 6: return rectangle.height < 100f;
                    default: return false;
                }
            }
        }

        // Development-only own-panel guard: the prepared outline test must match the anchored
        // rectangle clearance comparison across canvas scales and positions, and the panel
        // snapshot must be captured lazily within one search.
        public static int DevelopmentCompanionRouteOwnPanelChecks()
        {
            // Both accepted and rejected must end up nonzero. This shows the position grid
            // produced both outcomes rather than only one.
            var checks = new RouteOwnPanelChecks(); int accepted = 0, rejected = 0;
            // Throwaway fixture root. Everything below is parented to it and removed by
            // DestroyImmediate in the finally block, including on an early exception.
            GameObject parent = new GameObject("Route own panel fixture", typeof(RectTransform),
                typeof(Canvas));
            try
            {
                // Label size 80×40 and the clearance padding used by both the reference formula
                // and the edge probes.
                const float width = 80f, height = 40f, padding = 4f;
                Text label = new GameObject("Own status", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                label.transform.SetParent(parent.transform, false);
                label.rectTransform.sizeDelta = new Vector2(width, height);
                // 3 scales × 3 label positions. The label's local rectangle stays fixed while only
                // the scale-dependent widths change.
                foreach (float scale in new[] { 0.5f, 1f / 1.5f, 1.3333334f })
                foreach (Vector2 offset in new[] { Vector2.zero, new Vector2(-120f, 80f), new Vector2(100f, -70f) })
                {
                    parent.transform.localScale = Vector3.one * scale;
                    label.rectTransform.anchoredPosition = offset;
                    // Forces layout so that rect.size reflects the sizeDelta just set before it is
                    // read.
                    Canvas.ForceUpdateCanvases();
                    // A new RectTransform has centred anchors and pivot, so anchoredPosition is
                    // the centre and the panel spans ±40 × ±20 around it.
                    Rect panel = new Rect(label.rectTransform.anchoredPosition - label.rectTransform.rect.size * 0.5f,
                        label.rectTransform.rect.size);
                    // Scale 0.5 gives ceil(4) = 4 and ceil(2) = 2, so the segment padding is 4×0.5
                    // + 2 + 4 = 8. Scale 1.3333334 gives 2 and 1, so the padding is 2×0.5 + 1 + 4
                    // = 6.
                    float pathBeyondPanel = Mathf.Clamp(Mathf.Ceil(2f / scale), 2f, 5f);
                    float markerBeyondPanel = Mathf.Clamp(Mathf.Ceil(1f / scale), 1f, 3f);
                    // A 13×13 grid of 5×5 segments within ±60 of the label centre, so some overlap
                    // the 80×40 panel and some miss it.
                    for (int x = -60; x <= 60; x += 10)
                    for (int y = -60; y <= 60; y += 10)
                    {
                        Rect bounds = CompanionRouteSegmentBounds(offset + new Vector2(x, y), offset + new Vector2(x + 5, y + 5),
                            pathBeyondPanel * 0.5f + markerBeyondPanel + padding);
                        // Reference formula: shrink the padded bounds by padding on every side,
                        // then test overlap against the panel rectangle re-read from the
                        // transform.
                        Rect clearance = Rect.MinMaxRect(bounds.xMin + padding, bounds.yMin + padding,
                            bounds.xMax - padding, bounds.yMax - padding);
                        bool original = !clearance.Overlaps(new Rect(label.rectTransform.anchoredPosition -
                            label.rectTransform.rect.size * 0.5f, label.rectTransform.rect.size));
                        CheckRouteOwnPanel(CompanionRouteOwnPanelClear(panel, bounds) == original, ref checks);
                        if (original) accepted++; else rejected++;
                    }
                    // Four 12×12 boxes, one per side, each reaching exactly padding (4 units) into
                    // the panel. After the 4-unit shrink they only touch its edge, which
                    // Rect.Overlaps does not count as an overlap.
                    foreach (Rect far in new[] {
                        new Rect(panel.xMax - padding, panel.center.y - 6f, 12f, 12f),
                        new Rect(panel.xMin - 8f, panel.center.y - 6f, 12f, 12f),
                        new Rect(panel.center.x - 6f, panel.yMax - padding, 12f, 12f),
                        new Rect(panel.center.x - 6f, panel.yMin - 8f, 12f, 12f) })
                    {
                        CheckRouteOwnPanel(CompanionRouteOwnPanelClear(panel, far), ref checks);
                        Rect past = far;
                        // Nudging each box 0.01 toward the panel centre makes the shrunken box
                        // cross the edge, so it must now be rejected.
                        past.center += (panel.center - far.center).normalized * 0.01f;
                        CheckRouteOwnPanel(!CompanionRouteOwnPanelClear(panel, past), ref checks);
                    }
                }
                CheckRouteOwnPanel(accepted > 0 && rejected > 0, ref checks);
                Debug.Log(string.Format("[CompanionRouteOwnPanelControls] checks={0} accepted={1} rejected={2} passed=True scales=3 positions=3 originalOutlineFormula=True cachedWithinSearchOnly=True externalPaddingUnchanged=True endpointsUnchanged=True actualCombat=False performanceBenchmark=False", checks.checks, accepted, rejected));

                // Second phase: the snapshot path runs on a real but disabled AscentWorldUi. Being
                // disabled, it gets no Update calls while the fixture is arranged.
                var snapshotChecks = new RouteOwnPanelSnapshotChecks();
                AscentWorldUi ui = parent.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.safeRoot = ui.overlayRoot = parent.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(500f, 400f);
                // One inactive text stands in for both the announcement and the subtitle.
                Text inactive = new GameObject("Inactive text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                inactive.transform.SetParent(parent.transform, false);
                inactive.gameObject.SetActive(false);
                ui.announcement = ui.audioSubtitle = inactive;
                // A 40×40 boss panel, inactive for now. It is later moved onto the marker and
                // activated to test which guard runs first.
                ui.bossPanel = ui.CreatePanel("Late external guard", parent.transform, Color.black);
                ui.bossPanel.sizeDelta = new Vector2(40f, 40f);
                ui.bossPanel.gameObject.SetActive(false);
                // The fixture label becomes companion label 0 at the origin, so its panel spans
                // ±40 × ±20.
                ui.companionLabels.Add(label);
                label.rectTransform.anchoredPosition = Vector2.zero;
                ProtectedCharacterLocatorHud locator = parent.AddComponent<ProtectedCharacterLocatorHud>();
                locator.DevelopmentCompleteRouteFixtureFrame();

                CompanionStatusLeader leader = new CompanionStatusLeader();
                CompanionRoutePanelSnapshot snapshot = default;
                // The marker spans 198–214 × 98–114, well outside the label panel, so it should be
                // clear.
                Rect marker = new Rect(198f, 98f, 16f, 16f);
                // A default snapshot starts uncaptured with zero queries.
                CheckRouteOwnPanelSnapshot(!snapshot.Captured && snapshot.Queries == 0, ref snapshotChecks);
                // The first call captures the panel bounds and counts one query. The second call
                // reuses them, counting two, with the centre still at the label's origin.
                CheckRouteOwnPanelSnapshot(ui.CompanionRouteClearWithPanelSnapshot(leader, 0, label, marker, locator, ref snapshot) &&
                    snapshot.Captured && snapshot.Queries == 1, ref snapshotChecks);
                CheckRouteOwnPanelSnapshot(ui.CompanionRouteClearWithPanelSnapshot(leader, 0, label, marker, locator, ref snapshot) &&
                    snapshot.Queries == 2 && snapshot.Bounds.center.Equals(Vector2.zero), ref snapshotChecks);
                // The direct predicate must agree with the snapshot result for the same inputs.
                CheckRouteOwnPanelSnapshot(ui.CompanionRouteClear(leader, 0, label, marker, locator), ref snapshotChecks);

                // Moving the label onto the marker centre with a fresh snapshot must capture the
                // new bounds and reject. Those bounds must differ from the old snapshot, so a
                // snapshot only describes the search that filled it.
                label.rectTransform.anchoredPosition = marker.center;
                CompanionRoutePanelSnapshot staleMismatch = default;
                CheckRouteOwnPanelSnapshot(!ui.CompanionRouteClearWithPanelSnapshot(leader, 0, label, marker, locator,
                    ref staleMismatch) && staleMismatch.Captured && staleMismatch.Queries == 1 &&
                    staleMismatch.Bounds.center.Equals(marker.center), ref snapshotChecks);
                CheckRouteOwnPanelSnapshot(!staleMismatch.Bounds.Equals(snapshot.Bounds), ref snapshotChecks);

                // With the active boss panel over the marker, the call must reject without
                // capturing the own-panel snapshot. This shows the external guard is checked
                // before the own panel.
                ui.bossPanel.anchoredPosition = marker.center;
                ui.bossPanel.gameObject.SetActive(true);
                Canvas.ForceUpdateCanvases();
                CompanionRoutePanelSnapshot firstReject = default;
                CheckRouteOwnPanelSnapshot(!ui.CompanionRouteClearWithPanelSnapshot(leader, 0, label, marker, locator,
                    ref firstReject) && !firstReject.Captured && firstReject.Queries == 0, ref snapshotChecks);
                Debug.Log(string.Format("[CompanionRouteOwnPanelSnapshotControls] checks={0} passed=True lazy=True sameSearchOnly=True movedPanelRefresh=True externalGuardFirst=True syntheticUi=True actualCombat=False performanceBenchmark=False", snapshotChecks.snapshotChecks));
                // Returns the outline-formula checks plus the snapshot checks.
                return checks.checks + snapshotChecks.snapshotChecks;
            }
            finally { DestroyImmediate(parent); }
        }

        // Development-only text-source control: snapshot-based clearance must equal the direct
        // predicate across canvas scales, rotations and visibility.
        public static int DevelopmentCompanionRouteTextSnapshotChecks()
        {
            // cases counts the scale/angle/visibility combinations, 3 × 2 × 2 = 12.
            int cases = 0; var textChecks = new RouteTextSnapshotChecks();
            GameObject parent = new GameObject("Route text snapshot fixture", typeof(RectTransform),
                typeof(Canvas));
            try
            {
                AscentWorldUi ui = parent.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.safeRoot = ui.overlayRoot = parent.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(500f, 400f);
                // Fixture state shared with CreateRouteText by ref, carrying the ui whose texts
                // are created.
                RouteTextFixture texts = new RouteTextFixture { ui = ui };
                // Local helper that forwards to CreateRouteText with the shared fixture.
                Text ParentedInactiveText(string name, Vector2 point) => CreateRouteText(name, point, ref texts);
                // Target text left of centre and subtitle right of centre. The announcement sits
                // at the centre but is then deactivated.
                ui.targetLabel = ParentedInactiveText("Target", new Vector2(-90f,0f));
                ui.audioSubtitle = ParentedInactiveText("Subtitle", new Vector2(90f,0f));
                ui.announcement = ParentedInactiveText("Inactive announcement", Vector2.zero);
                ui.announcement.gameObject.SetActive(false);
                foreach (float scale in new[] { 0.5f, 1f, 1.5f })
                foreach (float angle in new[] { 0f, 17f })
                foreach (bool visible in new[] { false, true })
                {
                    parent.transform.localScale = Vector3.one * scale;
                    // The 17° rotation makes each text's axis-aligned extent differ from its
                    // unrotated rectangle.
                    ui.targetLabel.rectTransform.localRotation = ui.audioSubtitle.rectTransform.localRotation =
                        Quaternion.Euler(0f, 0f, angle);
                    ui.targetLabel.gameObject.SetActive(visible);
                    ui.audioSubtitle.gameObject.SetActive(visible);
                    // A fresh snapshot for each combination. It is shared by every probe in that
                    // combination, as within one search.
                    CompanionRouteTextSnapshot first = default;
                    // The first probe at x = 300 must match the direct predicate and leave both
                    // text entries uncaptured.
                    CheckRouteTextSnapshot(ui.CompanionLeaderClearWithTextSnapshot(new Rect(300f,0f,1f,1f), ref first) ==
                        ui.CompanionLeaderClear(new Rect(300f,0f,1f,1f)), ref textChecks);
                    CheckRouteTextSnapshot(!first.TargetCaptured && !first.SubtitleCaptured, ref textChecks);
                    // 61 probes of 8×8 at y from -4 to 4, sweeping x from -150 to 150 across both
                    // texts.
                    for (int x = -150; x <= 150; x += 5)
                    {
                        Rect probe = new Rect(x, -4f, 8f, 8f);
                        CheckRouteTextSnapshot(ui.CompanionLeaderClearWithTextSnapshot(probe, ref first) ==
                            ui.CompanionLeaderClear(probe), ref textChecks);
                    }
                    // After the sweep both entries are captured, and their active flags record the
                    // visibility set for this case.
                    CheckRouteTextSnapshot(first.TargetCaptured && first.SubtitleCaptured && first.TargetActive == visible &&
                        first.SubtitleActive == visible, ref textChecks);
                    cases++;
                }
                // Reset to unscaled, visible and unrotated before the refresh checks.
                parent.transform.localScale = Vector3.one;
                ui.targetLabel.gameObject.SetActive(true);
                ui.audioSubtitle.gameObject.SetActive(true);
                ui.targetLabel.rectTransform.localRotation = ui.audioSubtitle.rectTransform.localRotation = Quaternion.identity;
                CompanionRouteTextSnapshot snapshot = default;
                Rect one = new Rect(-90f, 0f, 1f, 1f);
                // A probe on the target label is rejected. After moving the label up by 100, a
                // fresh snapshot must clear the same probe and hold a different Target value.
                CheckRouteTextSnapshot(!ui.CompanionLeaderClearWithTextSnapshot(one, ref snapshot), ref textChecks);
                ui.targetLabel.rectTransform.anchoredPosition = new Vector2(-90f,100f);
                CompanionRouteTextSnapshot second = default;
                CheckRouteTextSnapshot(ui.CompanionLeaderClearWithTextSnapshot(one, ref second) && second.Target != snapshot.Target, ref textChecks);
                // A hidden subtitle must not block a probe at its position, and the snapshot must
                // record it as inactive.
                ui.audioSubtitle.gameObject.SetActive(false);
                CompanionRouteTextSnapshot subtitleHidden = default;
                CheckRouteTextSnapshot(ui.CompanionLeaderClearWithTextSnapshot(new Rect(90f,0f,1f,1f), ref subtitleHidden) && !subtitleHidden.SubtitleActive, ref textChecks);
                Debug.Log(string.Format("[CompanionRouteTextSnapshotControls] cases={0} checks={1} passed=True originalPredicateCompared=True movedAndHiddenRefreshed=True paddingCanvas=8 syntheticUi=True actualCombat=False performanceBenchmark=False", cases, textChecks.checks));
                // Chains the tail-snapshot checks so their count is included in this method's
                // total.
                return textChecks.checks + DevelopmentCompanionRouteTailSnapshotChecks();
            }
            finally { DestroyImmediate(parent); }
        }

        public static int DevelopmentCompanionRouteTailSnapshotChecks()
        {
            // 3 scales × 2 angles × 4 visibility patterns give 24 cases.
            int cases = 0; var tailChecks = new RouteTailSnapshotChecks();
            GameObject parent = new GameObject("Route guide and local hero snapshot fixture",
                typeof(RectTransform), typeof(Canvas));
            try
            {
                AscentWorldUi ui = parent.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.overlayRoot = ui.safeRoot = parent.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(500f, 400f);
                // Zero-size inactive texts, so the text guards cannot block any probe and only the
                // guide and local-hero rectangles matter.
                Text ParentedNonGeometricInactiveText(string name)
                {
                    Text text = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                    text.transform.SetParent(ui.safeRoot, false);
                    text.rectTransform.sizeDelta = Vector2.zero;
                    text.gameObject.SetActive(false);
                    return text;
                }
                // 40×30 inactive rectangles placed at the given point. The loop below rotates
                // them.
                RectTransform InactiveRotatedRectangle(string name, Vector2 point)
                {
                    RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
                    rect.SetParent(ui.safeRoot, false);
                    rect.sizeDelta = new Vector2(40f, 30f);
                    rect.anchoredPosition = point;
                    rect.gameObject.SetActive(false);
                    return rect;
                }
                ui.targetLabel = ParentedNonGeometricInactiveText("Target");
                ui.audioSubtitle = ParentedNonGeometricInactiveText("Subtitle");
                ui.announcement = ParentedNonGeometricInactiveText("Announcement");
                // Guide at x = -90 and local hero at x = +90.
                ui.fullCombatGuideHud = InactiveRotatedRectangle("Guide", new Vector2(-90f,0f));
                ui.localHeroOcclusionPanel = InactiveRotatedRectangle("Local hero", new Vector2(90f,0f));
                foreach (float scale in new[] { 0.5f, 1f, 1.5f })
                foreach (float angle in new[] { 0f, 17f })
                for (int visibility = 0; visibility < 4; visibility++)
                {
                    parent.transform.localScale = Vector3.one * scale;
                    ui.fullCombatGuideHud.localRotation =
                        ui.localHeroOcclusionPanel.localRotation =
                        Quaternion.Euler(0f,0f,angle);
                    // Bit 0 of the visibility index controls the guide and bit 1 the local hero;
                    // for example, 3 shows both.
                    bool guideVisible = (visibility & 1) != 0, heroVisible = (visibility & 2) != 0;
                    ui.fullCombatGuideHud.gameObject.SetActive(guideVisible);
                    ui.localHeroOcclusionPanel.gameObject.SetActive(heroVisible);
                    CompanionRouteTextSnapshot consumerFirst = default;
                    // A probe at x = 300 must leave both the guide and the local hero uncaptured.
                    Rect missing = new Rect(300f,0f,1f,1f);
                    CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(missing, ref consumerFirst) ==
                        ui.CompanionLeaderClear(missing), ref tailChecks);
                    CheckRouteTailSnapshot(!consumerFirst.GuideCaptured && !consumerFirst.LocalHeroCaptured, ref tailChecks);
                    Rect sampled = new Rect(-90f,0f,1f,1f);
                    CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(sampled, ref consumerFirst) ==
                        ui.CompanionLeaderClear(sampled), ref tailChecks);
                    // A probe at the guide's position always captures the guide. The local hero is
                    // captured only when the guide is hidden, because a visible guide rejects
                    // first.
                    CheckRouteTailSnapshot(consumerFirst.GuideCaptured && consumerFirst.LocalHeroCaptured == !guideVisible,
                        ref tailChecks);
                    // 3 rows × 61 columns of 8×8 probes across both rectangles.
                    foreach (float y in new[] { -60f, 0f, 60f })
                    for (int x = -150; x <= 150; x += 5)
                    {
                        Rect probe = new Rect(x,y-4f,8f,8f);
                        CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(probe, ref consumerFirst) ==
                            ui.CompanionLeaderClear(probe), ref tailChecks);
                    }
                    CheckRouteTailSnapshot(consumerFirst.GuideCaptured && consumerFirst.LocalHeroCaptured &&
                        consumerFirst.GuideActive == guideVisible && consumerFirst.LocalHeroActive == heroVisible,
                        ref tailChecks);
                    cases++;
                }
                parent.transform.localScale = Vector3.one;
                ui.fullCombatGuideHud.localRotation = ui.localHeroOcclusionPanel.localRotation =
                    Quaternion.identity;
                ui.fullCombatGuideHud.gameObject.SetActive(true);
                ui.localHeroOcclusionPanel.gameObject.SetActive(true);
                // Vital sits on the guide and beyond sits on the local hero.
                Rect vital = new Rect(-90f,0f,1f,1f), beyond = new Rect(90f,0f,1f,1f);
                CompanionRouteTextSnapshot guideSnapshot = default;
                // Each rectangle is checked the same way: it blocks its probe, then after moving
                // up 100 a fresh snapshot clears and holds a different rectangle, then when hidden
                // it clears with its active flag false.
                CheckRouteTailSnapshot(!ui.CompanionLeaderClearWithTextSnapshot(vital, ref guideSnapshot), ref tailChecks);
                ui.fullCombatGuideHud.anchoredPosition = new Vector2(-90f,100f);
                CompanionRouteTextSnapshot guideNext = default;
                CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(vital, ref guideNext) &&
                    !guideNext.Guide.Equals(guideSnapshot.Guide), ref tailChecks);
                ui.fullCombatGuideHud.gameObject.SetActive(false);
                CompanionRouteTextSnapshot guideHidden = default;
                CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(new Rect(-90f,100f,1f,1f), ref guideHidden) &&
                    !guideHidden.GuideActive, ref tailChecks);
                CompanionRouteTextSnapshot heroSnapshot = default;
                CheckRouteTailSnapshot(!ui.CompanionLeaderClearWithTextSnapshot(beyond, ref heroSnapshot), ref tailChecks);
                ui.localHeroOcclusionPanel.anchoredPosition = new Vector2(90f,100f);
                CompanionRouteTextSnapshot heroNext = default;
                CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(beyond, ref heroNext) &&
                    !heroNext.LocalHero.Equals(heroSnapshot.LocalHero), ref tailChecks);
                ui.localHeroOcclusionPanel.gameObject.SetActive(false);
                CompanionRouteTextSnapshot heroHidden = default;
                CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(new Rect(90f,100f,1f,1f), ref heroHidden) &&
                    !heroHidden.LocalHeroActive, ref tailChecks);
                // The subtitle, at the default position (0,0) and now 40×30, rejects the centre
                // probe before the guide or local hero is captured.
                ui.audioSubtitle.gameObject.SetActive(true);
                ui.audioSubtitle.rectTransform.sizeDelta = new Vector2(40f,30f);
                CompanionRouteTextSnapshot earlierRejection = default;
                CheckRouteTailSnapshot(!ui.CompanionLeaderClearWithTextSnapshot(new Rect(0f,0f,1f,1f), ref earlierRejection), ref tailChecks);
                CheckRouteTailSnapshot(!earlierRejection.GuideCaptured && !earlierRejection.LocalHeroCaptured, ref tailChecks);
                // With both references null and the subtitle hidden again, the probe must clear
                // and both active flags read false.
                ui.fullCombatGuideHud = null;
                ui.localHeroOcclusionPanel = null;
                ui.audioSubtitle.gameObject.SetActive(false);
                CompanionRouteTextSnapshot allHidden = default;
                CheckRouteTailSnapshot(ui.CompanionLeaderClearWithTextSnapshot(beyond, ref allHidden) &&
                    !allHidden.GuideActive && !allHidden.LocalHeroActive, ref tailChecks);
                Debug.Log(string.Format("[CompanionRouteTailSnapshotControls] cases={0} checks={1} passed=True originalPredicateCompared=True movedHiddenMissingRefreshed=True earlierRejectionsLazy=True originalGuardOrder=True paddingCanvas=8 syntheticUi=True actualCombat=False performanceBenchmark=False", cases, tailChecks.checks));
                // Chains the encounter-snapshot checks, so this total includes them.
                return tailChecks.checks + DevelopmentCompanionRouteEncounterSnapshotChecks();
            }
            finally { DestroyImmediate(parent); }
        }
    }
}
