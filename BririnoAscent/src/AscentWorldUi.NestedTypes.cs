/*
 * Holds the nested helper types and small static helpers of the world UI class. Factory helpers
 * create hidden rect or text objects under a root taken from a small record. Invariant helpers
 * count each check in a record passed by ref and throw on a mismatch. Layout helpers push HUD
 * notices off obstacles, count overlaps and keep the nearest unoccupied indicator spot. Much of
 * the file is value-type geometry and cursor state for companion status panels and leader routes:
 * lane geometry clamps points inside padded bounds, cursors step candidates toward a target and
 * then bisect between clear and blocked points, and route geometry yields padded rectangles for a
 * three-part leader path. The file also holds the world health bar with its delayed damage chip
 * and the key that decides whether a warning placement can be reused.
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
        /// Builds a bare RectTransform of fixed 40x30 size under fixture.ui.safeRoot. Because the
        /// caller's record is passed by ref, the helper reads the UI instance without copying the
        /// record.
        /// </summary>
        private static RectTransform Panel(string name, Vector2 point, ref PanelFixture fixture)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps the local values, so the anchoredPosition set below is measured
            // in safeRoot's space rather than kept at a world position.
            rect.SetParent(fixture.ui.safeRoot, false);
            rect.sizeDelta = new Vector2(40, 30);
            rect.anchoredPosition = point;
            return rect;
        }

        /// <summary>
        /// Creates the panel at the root's origin, adds a Text to it and deactivates it, so the
        /// caller always receives an inactive label and must show it explicitly.
        /// </summary>
        private static Text Label(string name, ref PanelFixture fixture)
        {
            var rect = Panel(name, Vector2.zero, ref fixture);
            var label = rect.gameObject.AddComponent<Text>();
            rect.gameObject.SetActive(false);
            return label;
        }

        /// <summary>
        /// The counter is increased before the test, so checks counts every call, including the one
        /// that throws.
        /// </summary>
        private static void Invariant(bool valid, ref MeasureContractAndInvariants invariants)
        {
            invariants.checks++;
            if (!valid) throw new InvalidOperationException("Route encounter snapshot mismatch");
        }

        /// <summary>
        /// Same construction as the PanelFixture overload; only the record that supplies the parent
        /// root differs.
        /// </summary>
        private static RectTransform Panel(string name, Vector2 point, ref RouteProfile profile)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(profile.ui.safeRoot, false);
            rect.sizeDelta = new Vector2(40, 30);
            rect.anchoredPosition = point;
            return rect;
        }

        /// <summary>
        /// Same as the PanelFixture overload: the label is created at the origin of
        /// profile.ui.safeRoot and returned inactive.
        /// </summary>
        private static Text Label(string name, ref RouteProfile profile)
        {
            var rect = Panel(name, Vector2.zero, ref profile);
            var label = rect.gameObject.AddComponent<Text>();
            rect.gameObject.SetActive(false);
            return label;
        }

        /// <summary>
        /// Counts the check first, then throws on a false value, so a failing call is still
        /// counted.
        /// </summary>
        private static void Invariant(bool value, ref AttackAffordance invariants)
        {
            invariants.checks++;
            if (!value) throw new InvalidOperationException("Route endpoint witness mismatch");
        }

        /// <summary>
        /// Creates the RectTransform and Text in one constructor call. Unlike the Panel-based
        /// overloads, it leaves size and position at their defaults.
        /// </summary>
        private static Text Label(string name, ref CaptureAliasAtlas atlas)
        {
            var text = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.transform.SetParent(atlas.ui.safeRoot, false);
            text.gameObject.SetActive(false);
            return text;
        }

        /// <summary>
        /// Increments atlas.checks on every call before throwing on an invalid value.
        /// </summary>
        private static void Invariant(bool valid, ref AtlasRequest atlas)
        {
            atlas.checks++;
            if (!valid) throw new InvalidOperationException("Route viewport snapshot mismatch");
        }

        /// <summary>
        /// Parents the hidden label under request.root rather than a UI safe root, and deactivates
        /// the object itself before handing back its Text.
        /// </summary>
        private static Text Label(string name, ref AtlasRequest request)
        {
            var hidden = new GameObject(name, typeof(RectTransform), typeof(Text));
            hidden.transform.SetParent(request.root.transform, false);
            hidden.SetActive(false);
            return hidden.GetComponent<Text>();
        }

        /// <summary>
        /// Fails whenever the touch test disagrees with expected in either direction, so an
        /// unexpected touch and an unexpected miss both throw.
        /// </summary>
        private static void Invariant(Rect line, bool expected, ref LateLocatorGeometry geometry)
        {
            geometry.checks++;
            if (CompanionLeaderTouchesLateBadge(line, geometry.badge) != expected)
                throw new InvalidOperationException("Late locator line reservation mismatch");
        }

        /// <summary>
        /// Allows one unit of slack on each axis. For example, with a rect width of 100, a
        /// preferred width of 100.8 passes and one of 101.2 fails.
        /// </summary>
        internal static bool TextVisualMatches(Text label)
            => label.preferredWidth <= label.rectTransform.rect.width + 1f
                && label.preferredHeight <= label.rectTransform.rect.height + 1f;

        /// <summary>
        /// Returns false for any Text that is not a LocalizedUiText or is inactive in the
        /// hierarchy. Otherwise it requires the recorded mesh strings to match the current
        /// canonical and rendered text, the rendered text to equal the UI translation of the
        /// canonical text, a mesh with vertices, and every rendered character to be visible.
        /// </summary>
        internal static bool VisibleTextMetricsReady(Text text)
        {
            if (!(text is LocalizedUiText label) || !text.gameObject.activeInHierarchy)
                return false;
            var mesh = label.canvasRenderer.GetMesh();
            // A label whose text generator shows fewer characters than the rendered string has,
            // for example 7 of 9, is reported as not ready.
            return label.DevelopmentMeshCanonical == label.text
                && label.DevelopmentMeshRendered == label.RenderedText
                && label.RenderedText == GameLocalization.TranslateUi(label.text)
                && mesh != null && mesh.vertexCount > 0
                && label.cachedTextGenerator.characterCountVisible == label.RenderedText.Length;
        }

        /// <summary>
        /// Counts the check before throwing, so the thrown call appears in context.checks.
        /// </summary>
        private static void Invariant(bool value, ref SweepContext context)
        {
            context.checks++;
            if (!value) throw new InvalidOperationException("Sweep context oracle accepted an incorrect control.");
        }

        /// <summary>
        /// Moves a notice only when both rects can be measured and they overlap. The notice's top
        /// then lands 8 units below the obstacle's bottom. For example, with notice yMax 120 and
        /// obstacle yMin 100, the shift is 100 - 120 - 8 = -28, giving a new top of 92. In every
        /// other case nothing changes and oracle.moved is left as it was, so the flag accumulates
        /// across calls.
        /// </summary>
        private void Block(
            RectTransform obstacle,
            ref CachedNotice notice,
            ref HudNoticeStackOracle oracle)
        {
            if (!TryHudRect(notice.notice, out var noticeRect, 8f)
                || !TryHudRect(obstacle, out var obstacleRect, 8f)
                || !noticeRect.Overlaps(obstacleRect))
            {
                return;
            }

            // The delta is applied to anchoredPosition, so the measured HUD rect and the anchored
            // position are assumed to move together one for one.
            notice.notice.anchoredPosition +=
                Vector2.up * (obstacleRect.yMin - noticeRect.yMax - 8f);
            oracle.moved = true;
        }

        /// <summary>
        /// The count only grows, once for each measurable HUD rect that overlaps oracle.rect. The
        /// caller resets it between passes.
        /// </summary>
        private void Count(RectTransform hud, ref EdgeOverlapOracle oracle)
        {
            if (TryHudRect(hud, out var rect, 8f) && oracle.rect.Overlaps(rect))
                oracle.count++;
        }

        /// <summary>
        /// Rejects a candidate whose rect overlaps any rect in edgeGuidanceOccupied, then keeps it
        /// only if its squared distance to desired is strictly below search.nearest, so on a tie
        /// the earlier candidate stays. For example, with desired (0,0), a candidate at (3,4)
        /// scores 25. search.nearest must start above any real score for a first candidate to win.
        /// </summary>
        private void Consider(
            Vector2 candidate,
            ref IndicatorCandidate indicator,
            ref PerimeterSearch search)
        {
            var rect = new Rect(candidate - indicator.halfSize, indicator.size);
            foreach (var used in edgeGuidanceOccupied)
                if (rect.Overlaps(used)) return;
            var distance = (candidate - indicator.desired).sqrMagnitude;
            if (distance >= search.nearest) return;
            search.nearest = distance;
            indicator.best = candidate;
            // A winning perimeter spot overlaps nothing by construction, so the overlap count is
            // reset and the lane is tagged for tracing.
            indicator.bestOverlaps = 0;
            indicator.traceLane = "perimeter";
        }

        // Closure records of the fixture and layout helpers above; each holds what its helpers
        // read and write.
        private struct PanelFixture { public AscentWorldUi ui; }
        private struct MeasureContractAndInvariants { public int checks; }
        private struct RouteProfile { public AscentWorldUi ui; }
        private struct AttackAffordance { public int checks; }
        private struct CaptureAliasAtlas { public AscentWorldUi ui; }
        private struct AtlasRequest { public GameObject root; public int checks; }
        private struct LateLocatorGeometry { public Rect badge; public int checks; }
        private struct SweepContext { public int checks; }
        private struct CachedNotice { public RectTransform notice; }
        private struct HudNoticeStackOracle { public bool moved; }
        private struct EdgeOverlapOracle { public Rect rect; public int count; }
        /// <summary>
        /// size, halfSize and desired are inputs read by Consider; best, bestOverlaps and traceLane
        /// are its outputs.
        /// </summary>
        private struct IndicatorCandidate
        {
            public Vector2 size, halfSize, desired, best;
            public int bestOverlaps;
            public string traceLane;
        }
        /// <summary>
        /// Holds a squared distance, matching the sqrMagnitude score in Consider.
        /// </summary>
        private struct PerimeterSearch { public float nearest; }

        /// <summary>
        /// Turns one panel size into two rects around a centre point: Panel pads 4 on each side and
        /// Reserved pads 8. For size (100,40) at (200,300), Panel starts at (146,276) with size
        /// (108,48), and Reserved starts at (142,272) with size (116,56).
        /// </summary>
        private readonly struct CompanionCandidateGeometry
        {
            private readonly Vector2 halfSize;
            private readonly Vector2 panelSize;
            private readonly Vector2 reservedSize;

            public CompanionCandidateGeometry(Vector2 size)
            {
                halfSize = size * 0.5f;
                panelSize = size + Vector2.one * 8f;
                reservedSize = size + Vector2.one * 16f;
            }

            public Rect Panel(Vector2 point)
                => new Rect(point - halfSize - Vector2.one * 4f, panelSize);

            public Rect Reserved(Vector2 point)
                => new Rect(point - halfSize - Vector2.one * 8f, reservedSize);
        }

        /// <summary>
        /// Keeps a panel of the given size at least 8 units inside bounds. x is the clamped
        /// horizontal position, and laneY stacks lanes one panel height plus 8 apart. For origin
        /// (100,100), size (40,20), bounds 0..400 by 0..300 and lane 2, x stays 100, the y range is
        /// 18..282 and laneY is 100 + 2*28 = 156. Point(200) then clamps 356 down to 282.
        /// </summary>
        private readonly struct CompanionOriginLaneGeometry
        {
            private readonly float x;
            private readonly float laneY;
            private readonly float yMin;
            private readonly float yMax;

            public CompanionOriginLaneGeometry(
                Vector2 origin,
                Vector2 size,
                Rect bounds,
                int lane,
                float horizontal)
            {
                x = Mathf.Clamp(origin.x + horizontal,
                    bounds.xMin + size.x * 0.5f + 8f,
                    bounds.xMax - size.x * 0.5f - 8f);
                yMin = bounds.yMin + size.y * 0.5f + 8f;
                yMax = bounds.yMax - size.y * 0.5f - 8f;
                laneY = Mathf.Clamp(origin.y + lane * (size.y + 8f), yMin, yMax);
            }

            public Vector2 Point(float vertical)
                => new Vector2(x, Mathf.Clamp(laneY + vertical, yMin, yMax));
        }

        /// <summary>
        /// Steps a companion panel vertically within one lane. Call TryNext until it fails; when it
        /// produced nothing, TrySaturatedNext walks back toward zero. After Select,
        /// TryRefinementNext and RecordRefinement bisect between the chosen point and the candidate
        /// tried just before it. Queries counts every candidate handed out across all three stages.
        /// </summary>
        private struct CompanionOriginFineCursor
        {
            private readonly CompanionOriginLaneGeometry geometry;
            private readonly Vector2 size;
            /// <summary>
            /// basis is the lane point at vertical 0, and Vertical is always measured from it.
            /// initial is the starting point, which the saturated distance limit is measured from.
            /// </summary>
            private readonly Vector2 basis;
            private readonly Vector2 initial;
            private readonly float vertical;
            private readonly float targetVertical;
            /// <summary>
            /// last prevents a repeated candidate from being handed out twice. preceding keeps the
            /// candidate tried before last, so that Select can use it as the blocked end.
            /// </summary>
            private Vector2 last;
            private Vector2 preceding;
            private Vector2 refinementBlocked;
            private int attempt;
            private int saturatedAttempt;
            private bool saturatedSearch;
            private bool selected;
            public Vector2 Point { get; private set; }
            public float Vertical { get; private set; }
            public int Queries { get; private set; }
            public bool SaturatedFallback => saturatedSearch;
            /// <summary>
            /// Reports zero once the saturated fallback has started, so queries from that stage are
            /// not counted as first-stage queries.
            /// </summary>
            public int OriginalQueries => saturatedSearch ? 0 : Queries;
            public int RefinementQueries { get; private set; }

            public CompanionOriginFineCursor(
                Vector2 origin,
                Vector2 size,
                Rect bounds,
                int lane,
                float horizontal,
                float vertical)
            {
                geometry = new CompanionOriginLaneGeometry(origin, size, bounds, lane, horizontal);
                this.size = size;
                this.vertical = vertical;
                Point = geometry.Point(vertical);
                initial = Point;
                Vertical = vertical;
                Queries = 0;
                attempt = saturatedAttempt = 0;
                saturatedSearch = false;
                last = Point;
                preceding = refinementBlocked = Point;
                selected = false;
                RefinementQueries = 0;
                basis = geometry.Point(0f);
                // The coarse lane point at vertical 0 sets the target. Its offset is clamped to
                // the fine limit around zero, then again around the starting vertical. With limit
                // 10, vertical 4 and a coarse offset of -30, the first clamp gives -10 and the
                // second, to the range -6..14, gives -6.
                var coarse = CompanionLanePoint(origin, size, bounds, 0, 0f, 0f);
                targetVertical = Mathf.Clamp(coarse.y - basis.y,
                    -CompanionFineLimit(size), CompanionFineLimit(size));
                targetVertical = Mathf.Clamp(targetVertical,
                    vertical - CompanionFineLimit(size),
                    vertical + CompanionFineLimit(size));
            }

            /// <summary>
            /// Hands out the quarter steps from vertical toward targetVertical. For vertical 4 and
            /// target -6, these are 1.5, -1, -3.5 and -6. A step whose clamped point equals the
            /// previous one still uses up an attempt but is not counted. When the target equals the
            /// start, all four steps are skipped and Queries stays 0.
            /// </summary>
            public bool TryNext(out Vector2 candidate)
            {
                while (attempt < 4)
                {
                    candidate = geometry.Point(vertical
                        + (targetVertical - vertical) * ++attempt / 4f);
                    if (candidate.Equals(last)) continue;
                    last = candidate;
                    Queries++;
                    return true;
                }

                candidate = default;
                return false;
            }

            public bool TrySaturatedNext(out Vector2 candidate)
            {
                if (!saturatedSearch)
                {
                    // The fallback opens only after all four fine attempts, with none handed out,
                    // the target equal to the start, and the start pinned exactly at the fine
                    // limit, either positive or negative.
                    if (attempt < 4 || Queries != 0
                        || !targetVertical.Equals(vertical)
                        || Mathf.Abs(vertical) != CompanionFineLimit(size))
                    {
                        candidate = default;
                        return false;
                    }

                    saturatedSearch = true;
                }

                while (saturatedAttempt < 4)
                {
                    // Shrinks the pinned offset toward zero in quarters. For vertical 10, the
                    // candidates are 7.5, 5, 2.5 and 0.
                    candidate = geometry.Point(vertical * (1f - ++saturatedAttempt / 4f));
                    if (candidate.Equals(last)) continue;
                    // On the first saturated candidate, last still holds the initial point, so
                    // preceding becomes that point.
                    preceding = last;
                    last = candidate;
                    Queries++;
                    return true;
                }

                candidate = default;
                return false;
            }

            /// <summary>
            /// Works only after a saturated Select and while fewer than four queries have been used
            /// in total. The next vertical is the midpoint between the current Vertical and the
            /// blocked point's offset. For example, with 5 selected after 7.5 was blocked, it tries
            /// 6.25. A midpoint equal to either end, or one outside the limit, ends refinement
            /// without using a query.
            /// </summary>
            public bool TryRefinementNext(out Vector2 candidate)
            {
                candidate = default;
                if (!saturatedSearch || !selected || Queries >= 4) return false;
                var canonicalVertical = Vertical + (refinementBlocked.y - basis.y - Vertical) * 0.5f;
                candidate = geometry.Point(canonicalVertical);
                if (candidate.Equals(Point) || candidate.Equals(refinementBlocked)
                    || !WithinLimit(candidate)) return false;
                Queries++;
                RefinementQueries++;
                return true;
            }

            /// <summary>
            /// A blocked result moves the blocked end and a clear result moves the chosen point, so
            /// each recorded result halves the gap that the next TryRefinementNext splits.
            /// </summary>
            public void RecordRefinement(Vector2 candidate, bool clear)
            {
                if (!clear)
                {
                    refinementBlocked = candidate;
                    return;
                }
                Point = candidate;
                Vertical = candidate.y - basis.y;
            }

            /// <summary>
            /// The vertical offset must stay within the fine limit. In saturated mode, the
            /// straight-line distance from the initial point must also stay within it.
            /// </summary>
            public bool WithinLimit(Vector2 candidate)
                => Mathf.Abs(candidate.y - basis.y) <= CompanionFineLimit(size)
                    && (!saturatedSearch || Vector2.Distance(initial, candidate) <= CompanionFineLimit(size));

            /// <summary>
            /// Taking preceding as the blocked end makes refinement search between the chosen
            /// candidate and the one tried just before it.
            /// </summary>
            public void Select(Vector2 candidate)
            {
                Point = candidate;
                Vertical = candidate.y - basis.y;
                refinementBlocked = preceding;
                selected = true;
            }
        }

        /// <summary>
        /// Spreads up to the fine limit of vertical travel toward preferred over four attempts,
        /// clamped inside the padded bounds. For baseline y 100, preferred y 70 and limit 12,
        /// advance is -12 and attempts 0 to 3 give y values of 97, 94, 91 and 88. Equal y values
        /// give an advance of 0, so every attempt returns the baseline.
        /// </summary>
        private readonly struct CompanionFreshFineGeometry
        {
            private readonly Vector2 baseline;
            private readonly float advance;
            private readonly float yMin;
            private readonly float yMax;

            public CompanionFreshFineGeometry(
                Vector2 baseline,
                Vector2 preferred,
                Vector2 size,
                Rect bounds)
            {
                this.baseline = baseline;
                advance = Mathf.Sign(preferred.y - baseline.y)
                    * Mathf.Min(CompanionFineLimit(size),
                        Mathf.Abs(preferred.y - baseline.y));
                yMin = bounds.yMin + size.y * 0.5f + 8f;
                yMax = bounds.yMax - size.y * 0.5f - 8f;
            }

            public Vector2 Point(int attempt)
                => new Vector2(baseline.x,
                    Mathf.Clamp(baseline.y + advance * (attempt + 1) / 4f, yMin, yMax));
        }

        /// <summary>
        /// Fixes x at the baseline and clamps only y, using the same 8-unit inset from bounds that
        /// the other lane geometries use.
        /// </summary>
        private readonly struct CompanionRefinementClampGeometry
        {
            private readonly float x;
            private readonly float yMin;
            private readonly float yMax;

            public CompanionRefinementClampGeometry(
                Vector2 baseline,
                Vector2 size,
                Rect bounds)
            {
                x = baseline.x;
                yMin = bounds.yMin + size.y * 0.5f + 8f;
                yMax = bounds.yMax - size.y * 0.5f - 8f;
            }

            public Vector2 Point(float y)
                => new Vector2(x, Mathf.Clamp(y, yMin, yMax));
        }

        /// <summary>
        /// Bisects along one vertical direction between clearAdvance, the furthest distance known
        /// to be clear, and limitAdvance, the nearest distance known to be blocked or capped. Each
        /// Next is the midpoint, and Record moves one end, so repeated Next and Record calls close
        /// in on the furthest clear offset.
        /// </summary>
        private struct CompanionFineRefinement
        {
            private readonly Vector2 baseline;
            private readonly Vector2 size;
            private readonly Rect bounds;
            private readonly float direction;
            private float clearAdvance;
            private float limitAdvance;
            private bool clampCaptured;
            private CompanionRefinementClampGeometry clampGeometry;

            public int GeometryQueries;
            public int GeometryMismatches;

            /// <summary>
            /// Becomes 1 after the first Next builds the clamp geometry, and stays 1 after that.
            /// </summary>
            public int GeometryCaptures => clampCaptured ? 1 : 0;

            // The original independent distance calculations, retained as a
            // development oracle for bit-for-bit clamp-value comparison.
            public Vector2 DevelopmentOriginalNext
                => new Vector2(baseline.x,
                    Mathf.Clamp(baseline.y + direction * (
                        (clearAdvance + limitAdvance) * 0.5f),
                    bounds.yMin + size.y * 0.5f + 8f,
                    bounds.yMax - size.y * 0.5f - 8f));
            /// <summary>
            /// Refinement is worth another step only while a gap remains. Once limitAdvance is at
            /// or below clearAdvance, or either value is not finite, it stops.
            /// </summary>
            public bool Available
                => float.IsFinite(clearAdvance) && float.IsFinite(limitAdvance)
                    && limitAdvance > clearAdvance;
            public Vector2 Next
            {
                get
                {
                    // The clamp geometry depends only on the readonly fields, so it is built on
                    // the first read and reused afterwards.
                    if (!clampCaptured)
                    {
                        clampGeometry = new CompanionRefinementClampGeometry(baseline, size, bounds);
                        clampCaptured = true;
                    }
                    var next = clampGeometry.Point(
                        baseline.y + direction * (
                            (clearAdvance + limitAdvance) * 0.5f));
                    GeometryQueries++;
                    // In trace mode, the result is compared bit for bit with the oracle value. Any
                    // bit-level difference, such as -0 against +0, counts as a mismatch. The
                    // returned value is the same either way.
                    if (companionDecisionTrace)
                    {
                        var original = DevelopmentOriginalNext;
                        if (BitConverter.SingleToInt32Bits(next.x)
                                != BitConverter.SingleToInt32Bits(original.x)
                            || BitConverter.SingleToInt32Bits(next.y)
                                != BitConverter.SingleToInt32Bits(original.y))
                            GeometryMismatches++;
                    }
                    return next;
                }
            }

            public CompanionFineRefinement(
                Vector2 baseline,
                Vector2 preferred,
                Vector2 coarse,
                Vector2 size,
                Rect bounds)
            {
                this.baseline = baseline;
                this.size = size;
                this.bounds = bounds;
                clampCaptured = false;
                clampGeometry = default;
                GeometryQueries = GeometryMismatches = 0;
                // Unity's Mathf.Sign returns 1 for zero, so when preferred equals baseline the
                // search moves upward.
                direction = Mathf.Sign(preferred.y - baseline.y);
                // The coarse point is treated as the known clear distance. The cap adds one eighth
                // of a panel height plus padding, and neither the fine limit nor the distance to
                // preferred may be exceeded. For baseline y 100, preferred y 140, coarse y 110,
                // size.y 32 and limit 20, clear is 10, the cap is 15 and the first Next gives y
                // 112.5.
                clearAdvance = direction * (coarse.y - baseline.y);
                limitAdvance = Mathf.Min(Mathf.Min(clearAdvance
                    + (size.y + 8f) / 8f, CompanionFineLimit(size)),
                    Mathf.Abs(preferred.y - baseline.y));
            }

            /// <summary>
            /// Converts the candidate back to a distance along direction, so the same code serves
            /// both upward and downward searches.
            /// </summary>
            public void Record(Vector2 candidate, bool clear)
            {
                var advance = direction * (candidate.y - baseline.y);
                if (clear) clearAdvance = advance;
                else limitAdvance = advance;
            }
        }

        /// <summary>
        /// Tracks the point nearest to preferred among everything passed to Consider. Ties keep the
        /// earlier point, and FirstClear keeps the very first point given, whatever its distance.
        /// </summary>
        private struct CompanionNearestLaneSearch
        {
            public Vector2 Selected;
            public Vector2 FirstClear;
            public int Lane;
            public float Horizontal;
            public float Vertical;
            public bool Found;
            private readonly Vector2 preferred;
            private float best;

            public CompanionNearestLaneSearch(Vector2 preferred)
            {
                this.preferred = preferred;
                Selected = FirstClear = default;
                Lane = 0;
                Horizontal = Vertical = 0f;
                Found = false;
                best = float.PositiveInfinity;
            }

            public void Consider(
                Vector2 point,
                int lane,
                float horizontal = 0f,
                float vertical = 0f)
            {
                // Found and FirstClear are set on the first call even if a later point wins, so
                // FirstClear can differ from Selected.
                if (!Found) FirstClear = point;
                Found = true;
                var distance = (point - preferred).sqrMagnitude;
                if (distance >= best) return;
                best = distance;
                Selected = point;
                Lane = lane;
                Horizontal = horizontal;
                Vertical = vertical;
            }
        }

        /// <summary>
        /// ToString writes the fields in a fixed key:value order, so two reservations with the same
        /// fields give the same text.
        /// </summary>
        public struct CompanionLeaderReservation
        {
            public int Count;
            public int OriginCovered;
            public int EndCovered;
            public int FirstSource;
            public Rect FirstBounds;

            public override string ToString()
                => string.Format("count:{0},originCovered:{1},endCovered:{2},firstSource:{3},firstBounds:{4}",
                    Count, OriginCovered, EndCovered, FirstSource, FirstBounds);
        }

        private sealed class CompanionStatusLeader
        {
            public RectTransform Root;
            public Image Line;
            public bool Wanted;
            public Vector2 Origin;
            public Vector2 End;
            public Rect ClearanceBounds;
            public CompanionStatusLeader[] RouteSegments;
            public Transform RouteOwner;
            public bool RouteEligible;
            public Vector2 RouteOrigin;
            public Vector2 RouteEnd;
            public Vector2 RouteFirst;
            public Vector2 RouteSecond;
            public float RouteWidth;
            public float RouteEdge;
            public float RouteScale;
            public Transform RouteSelectionOwner;
            public float RouteSelectionScale;
            public bool RouteRetained;
            public int Frame;
            public int Actor;
            public CompanionLeaderState State;
            public CompanionLeaderBlocks Blocks;
            public bool ClearanceChecked;
            public bool ClassifierMatched;
            public CompanionLeaderReservation TargetReservation;
            public CompanionLeaderReservation HealthBarReservation;
            /// <summary>
            /// -1 marks a frame or candidate that has not been recorded yet.
            /// </summary>
            public int RouteSnapshotFrame = -1;
            public int RouteVisibleFrame = -1;
            public int RouteSelectionFrame = -1;
            public int RouteCandidate = -1;
            /// <summary>
            /// A route segment's snapshot is the frame it was last shown, kept only while its root
            /// is still shown.
            /// </summary>
            public int RouteSegmentSnapshotFrame => Root.gameObject.activeInHierarchy ? RouteVisibleFrame : -1;
            /// <summary>
            /// A leader can be installed only while it has a root to show.
            /// </summary>
            public bool Valid => Root != null;
        }

        /// <summary>
        /// Caches the result of TryCompanionTextEndpointBounds, using exact equality of origin,
        /// point, size and scale as the key. Queries counts reads and Calculations counts
        /// recomputations. A default instance is uncaptured, so its first Read always computes.
        /// </summary>
        private struct CompanionEndpointEnvelopeSnapshot
        {
            private bool captured;
            private bool present;
            private Vector2 origin;
            private Vector2 point;
            private Vector2 size;
            private float scale;
            private Rect from;
            private Rect to;
            public int Queries { get; private set; }
            public int Calculations { get; private set; }

            public bool Read(
                Vector2 currentOrigin,
                Vector2 currentPoint,
                Vector2 currentSize,
                float currentScale,
                out Rect start,
                out Rect end)
            {
                Queries++;
                // float and Vector2 Equals treat NaN as equal to NaN, so repeated NaN inputs still
                // hit the cache.
                if (!captured || !origin.Equals(currentOrigin)
                    || !point.Equals(currentPoint) || !size.Equals(currentSize)
                    || !scale.Equals(currentScale))
                {
                    origin = currentOrigin;
                    point = currentPoint;
                    size = currentSize;
                    scale = currentScale;
                    present = TryCompanionTextEndpointBounds(
                        origin, point, size, scale, out from, out to);
                    captured = true;
                    Calculations++;
                }
                start = from;
                end = to;
                return present;
            }
        }

        /// <summary>
        /// Record always marks the reservation as observed. Source uses Unity's null test, so a
        /// missing or destroyed source is stored as id 0.
        /// </summary>
        private struct CompanionRouteRejection
        {
            public string Kind;
            public int Source;
            public bool ReservationObserved;
            public Rect Reservation;

            public void Record(string kind, Rect reservation, RectTransform source)
            {
                Kind = kind;
                Source = source == null ? 0 : source.GetInstanceID();
                ReservationObserved = true;
                Reservation = reservation;
            }
        }

        /// <summary>
        /// Remembers whether the first two route queries, the origin and the end, were clear. It
        /// also keeps the rect and rejection of the most recent blocked query. When both endpoints
        /// are blocked, BlockedEndpoint reports Origin.
        /// </summary>
        private struct CompanionRouteEndpointObservation
        {
            public bool OriginChecked;
            public bool OriginClear;
            public bool EndChecked;
            public bool EndClear;
            public Rect RejectedQuery;
            public CompanionRouteRejection Rejection;

            public string BlockedEndpoint => !OriginChecked || OriginClear
                ? (!EndChecked || EndClear ? "None" : "End")
                : "Origin";

            /// <summary>
            /// Only query numbers 1 and 2 are recorded; any later query returns immediately and
            /// changes nothing.
            /// </summary>
            public void Observe(int query, Rect bounds, bool clear, CompanionRouteRejection rejection)
            {
                if (query == 1) { OriginChecked = true; OriginClear = clear; }
                else if (query == 2) { EndChecked = true; EndClear = clear; }
                else return;
                if (clear) return;
                RejectedQuery = bounds;
                Rejection = rejection;
                // A kind already set by Record is kept; only a missing kind is filled with the
                // generic label.
                Rejection.Kind ??= "OtherReservation";
            }
        }

        /// <summary>
        /// Holds a fixed array of three leader slots, which start out null.
        /// </summary>
        private sealed class DevelopmentCompanionRouteGroup
        {
            public readonly CompanionStatusLeader[] Segments = new CompanionStatusLeader[3];
        }

        /// <summary>
        /// Precomputes padded rectangles for an orthogonal path: First runs from origin to (x,
        /// origin.y), Middle is the vertical run at x spanning both endpoints, and Last runs from
        /// (x, end.y) to end. For origin (0,0), end (100,50), padding 2 and x 60, the min-max rects
        /// are First (-2,-2,62,2), Middle (58,-2,62,52) and Last (58,48,102,52).
        /// </summary>
        private readonly struct CompanionRouteGeometry
        {
            private readonly Vector2 origin;
            private readonly Vector2 end;
            private readonly Vector2 originMin;
            private readonly Vector2 originMax;
            private readonly Vector2 endMin;
            private readonly Vector2 endMax;
            private readonly Vector2 sweepMin;
            private readonly Vector2 sweepMax;
            private readonly float padding;

            public CompanionRouteGeometry(Vector2 origin, Vector2 end, float padding)
            {
                this.origin = origin;
                this.end = end;
                this.padding = padding;
                var delta = Vector2.one * padding;
                originMin = origin - delta;
                originMax = origin + delta;
                endMin = end - delta;
                endMax = end + delta;
                sweepMin = Vector2.Min(origin, end) - delta;
                sweepMax = Vector2.Max(origin, end) + delta;
            }

            public Rect First(float x)
            {
                var segment = new Vector2(x, origin.y);
                return Rect.MinMaxRect(
                    Vector2.Min(origin, segment).x - padding,
                    originMin.y,
                    Vector2.Max(origin, segment).x + padding,
                    originMax.y);
            }

            public Rect Middle(float x)
                => Rect.MinMaxRect(x - padding, sweepMin.y, x + padding, sweepMax.y);

            public Rect Last(float x)
            {
                var segment = new Vector2(x, end.y);
                return Rect.MinMaxRect(
                    Vector2.Min(segment, end).x - padding,
                    endMin.y,
                    Vector2.Max(segment, end).x + padding,
                    endMax.y);
            }
        }

        private struct CompanionRouteGeometryObservation
        {
            public int Queries;
            public int Mismatches;

            /// <summary>
            /// Recomputes the expected bounds for the same endpoints and padding. Every call adds
            /// to Queries, and each call whose bounds differ from the expected ones also adds to
            /// Mismatches.
            /// </summary>
            public void Compare(Rect bounds, Vector2 from, Vector2 to, float padding)
            {
                Queries++;
                var expected = CompanionRouteSegmentBounds(from, to, padding);
                if (!DevelopmentRouteBoundsBitsEqual(bounds, expected)) Mismatches++;
            }
        }

        /// <summary>
        /// A mutable struct that keeps its snapshots and counters in the instance a call runs on.
        /// If it is passed by value or boxed as the interface, those updates land in a copy.
        /// </summary>
        private struct CompanionRouteSearchContext : ICompanionRouteClearance
        {
            public AscentWorldUi Ui;
            public CompanionStatusLeader Leader;
            public int Index;
            public Text Label;
            public ProtectedCharacterLocatorHud Locator;
            public CompanionRoutePanelSnapshot OwnPanel;
            public CompanionRouteTextSnapshot TextSnapshot;
            public int Queries;
            public int Mismatches;
            public CompanionRouteEndpointObservation Endpoints;

            public bool Clear(Rect bounds)
            {
                // The text-snapshot test is evaluated first and fed into the panel-snapshot test,
                // and its rejection detail is what the trace records.
                var clear = Ui.CompanionRouteClearWithPanelSnapshot(
                    Leader, Index, Label, bounds, Locator, ref OwnPanel,
                    Ui.CompanionLeaderClearWithTextSnapshot(bounds, ref TextSnapshot), true);
                // In trace mode, every query is numbered from 1, so the first two are observed as
                // the origin and end endpoints. The slower direct check runs as a cross-check, but
                // the snapshot result is always the one returned.
                if (companionRouteTrace)
                {
                    Queries++;
                    Endpoints.Observe(Queries, bounds, clear, TextSnapshot.Rejection);
                    var development = Ui.CompanionRouteClear(
                        Leader, Index, Label, bounds, Locator, null);
                    if (clear != development) Mismatches++;
                }
                return clear;
            }
        }

        /// <summary>
        /// Logs every queried rect in call order before delegating to Predicate. The list is a
        /// reference, so copies of this struct append to the same list.
        /// </summary>
        private struct DevelopmentRecordedRouteClearance : ICompanionRouteClearance
        {
            public Func<Rect, bool> Predicate;
            public List<Rect> Queries;

            public bool Clear(Rect bounds)
            {
                Queries.Add(bounds);
                return Predicate(bounds);
            }
        }

        /// <summary>
        /// Shows a health fill with a delayed chip behind it. A drop of more than 0.0001 holds the
        /// chip for 0.2 s of unscaled time, and the chip then drains at 0.7 per second. For
        /// example, going from 1 to 0.6, the chip waits 0.2 s and then takes about 0.57 s to catch
        /// up.
        /// </summary>
        private sealed class WorldBar
        {
            public readonly RectTransform Root;
            public readonly Image Chip;
            public readonly Image Fill;
            public readonly Image TargetAccent;
            public readonly Text TargetLabel;
            private EnemyAgent target;
            private float delayedFraction = 1f;
            private float currentFraction = 1f;
            private float damageDelay;
            /// <summary>
            /// Requires both the accent and the label to be active themselves and the label to hold
            /// one of the two texts that SetTargeted writes.
            /// </summary>
            public bool TargetContrastReady
                => TargetAccent.gameObject.activeSelf && TargetLabel.gameObject.activeSelf
                    && (TargetLabel.text == "표적" || TargetLabel.text == "공격 표적");

            public WorldBar(RectTransform root, Image chip, Image fill, Image targetAccent, Text targetLabel)
            {
                Root = root;
                Chip = chip;
                Fill = fill;
                TargetAccent = targetAccent;
                TargetLabel = targetLabel;
            }

            public void SetTargeted(bool targeted, bool attackLocked)
            {
                TargetAccent.gameObject.SetActive(targeted);
                TargetLabel.gameObject.SetActive(targeted);
                // An attack lock picks the longer label; clearing the target also clears the text,
                // so TargetContrastReady fails afterwards.
                TargetLabel.text = targeted ? (attackLocked ? "공격 표적" : "표적") : string.Empty;
            }

            public void Update(EnemyAgent enemy, float fraction)
            {
                // A new enemy resets both fractions to its current value, so the chip does not
                // animate from the previous target's health.
                if (target != enemy)
                {
                    target = enemy;
                    delayedFraction = fraction;
                    currentFraction = fraction;
                    damageDelay = 0f;
                }
                // A rise above the chip snaps the chip up at once. A drop skips that branch and
                // starts the hold instead.
                if (fraction < currentFraction - 0.0001f) damageDelay = 0.2f;
                else if (fraction > delayedFraction) delayedFraction = fraction;
                currentFraction = fraction;
                // Uses unscaled time, so the hold and the drain keep running when the time scale
                // is zero.
                if (damageDelay > 0f) damageDelay -= Time.unscaledDeltaTime;
                else delayedFraction = Mathf.MoveTowards(delayedFraction, fraction, Time.unscaledDeltaTime * .7f);
                Chip.fillAmount = delayedFraction;
                Fill.fillAmount = fraction;
            }
        }

        private struct WarningPlacementKey
        {
            public UnityEngine.Object Source;
            public NetworkEnemyAction Action;
            public bool PhaseTwo;
            public int Priority;
            public GameLanguage Language;
            public Vector2 Size;
            public Rect SafeRect;
            public float Scale;
            public string Sector;

            /// <summary>
            /// A key with a null or destroyed Source never matches, not even itself. Size uses
            /// Unity's approximate Vector2 equality, while Scale is compared exactly.
            /// </summary>
            public bool Matches(WarningPlacementKey other)
                => Source != null && Source == other.Source && Action == other.Action
                    && PhaseTwo == other.PhaseTwo && Priority == other.Priority
                    && Language == other.Language && Size == other.Size
                    && SafeRect == other.SafeRect && Scale == other.Scale
                    && Sector == other.Sector;
        }

        private sealed partial class DangerIndicator
        {
            public readonly RectTransform Root;
            public readonly Image Accent;
            public readonly Text Label;
            public bool DevelopmentFollowRequested;
            /// <summary>
            /// The key is stored alongside the desired point and the resolved position. A default
            /// key has a null Source, so it never matches any key until it is filled in.
            /// </summary>
            private WarningPlacementKey placementKey;
            private Vector2 placementDesired;
            private Vector2 placementPosition;
        }
    }
}
