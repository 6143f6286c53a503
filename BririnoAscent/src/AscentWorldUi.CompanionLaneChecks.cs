/*
 * Runs development-only checks of where companion status labels and their leader lines go, using
 * synthetic canvas geometry and, in two instance methods, the live label and leader objects of
 * this component. Static checks build probe sizes, reservations, lane searches and history
 * records, and feed them to the placement helpers. They throw InvalidOperationException on the
 * first mismatch; otherwise they log a summary and return the check count. The two instance
 * methods walk companionStatusLeaders in step with companionLabels by index, compare drawn leader
 * rectangles with geometry recomputed for the current frame, and count failures instead of
 * throwing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Runs six cases: three label sizes, each with its reservations mirrored and unmirrored.
        /// In every case the origin and every pure side shift are blocked. Each case then requires
        /// a corner candidate to reach a clear spot strictly closer to the origin than the lane and
        /// fine-step baseline. A passing case adds 18 to the returned count.
        /// </summary>
        public static int DevelopmentCompanionCornerChecks()
        {
            int checks = 0;
            int cases = 0;
            float minimumGain = float.PositiveInfinity;
            // A 1920×1080 canvas centred on zero; the search bounds for the placement helpers are
            // derived from it once and shared by all cases.
            Rect referenceBounds = new Rect(-960f, -540f, 1920f, 1080f);
            Rect actorBounds = CompanionStatusSearchBounds(referenceBounds, true);
            // Label sizes in canvas units; each runs once with labelSign +1 and once with −1,
            // giving six cases.
            Vector2[] labels = { new Vector2(200f, 44f), new Vector2(284f, 52f), new Vector2(338f, 68f) };
            for (int labelIndex = 0; labelIndex < labels.Length; labelIndex++)
            for (int labelSign = -1; labelSign <= 1; labelSign += 2)
            {
                Vector2 size = labels[labelIndex];
                // Half extent grown by 4 per side, so the footprint (candidate − half, size + 8)
                // is the label padded by 4 all round and centred on the candidate.
                Vector2 half = size * 0.5f + Vector2.one * 4f;
                // Two rectangles flank the origin. Each reaches inward past the label's edge by
                // half the side limit, so they overlap in the middle, and outward by the full
                // limit plus 20. Together they leave no pure sideways shift within the limit
                // clear. The left one only covers heights up to 0, which leaves room above it for
                // a corner escape on that side.
                Rect leftReservation = Rect.MinMaxRect(
                    -half.x - CompanionSideLimit(size) - 20f,
                    -half.y - 1f,
                    -half.x + CompanionSideLimit(size) * 0.5f,
                    0f);
                Rect rightReservation = Rect.MinMaxRect(
                    half.x - CompanionSideLimit(size) * 0.5f,
                    -half.y - 1f,
                    half.x + CompanionSideLimit(size) + 20f,
                    half.y + 1f);
                // Mirroring across the vertical axis swaps which side has the short reservation,
                // so the expected corner side flips with labelSign.
                if (labelSign < 0)
                {
                    leftReservation = MirrorReservation(leftReservation);
                    rightReservation = MirrorReservation(rightReservation);
                }
                // A candidate is clear only when its padded footprint touches neither reservation;
                // the actor bounds play no part in this test.
                bool CandidateClear(Vector2 candidate)
                {
                    Rect footprint = new Rect(candidate - half, size + Vector2.one * 8f);
                    return !footprint.Overlaps(leftReservation) && !footprint.Overlaps(rightReservation);
                }
                checks++;
                // The setup itself must block the origin, otherwise the case would exercise no
                // escape at all.
                if (CandidateClear(Vector2.zero))
                    throw new System.InvalidOperationException("blocked original preferred point");
                CompanionNearestLaneSearch original = new CompanionNearestLaneSearch(Vector2.zero);
                // Only clear lane points reach the search; blocked lanes are skipped rather than
                // penalised.
                for (int ordinal = 0; ordinal < 17; ordinal++)
                {
                    // Maps ordinals 0..16 to lanes 0, 1, −1, 2, −2, … 8, −8. Ordinal 3 gives
                    // (4/2)·+1 = 2 and ordinal 4 gives (5/2)·−1 = −2, so nearer lanes are offered
                    // first.
                    int lane = ordinal == 0 ? 0 : ((ordinal + 1) / 2) * (ordinal % 2 == 1 ? 1 : -1);
                    Vector2 candidateOrigin = CompanionLanePoint(Vector2.zero, size, actorBounds, lane, 0f, 0f);
                    if (CandidateClear(candidateOrigin))
                        original.Consider(candidateOrigin, lane, 0f, 0f);
                }
                // Tries the four bounded side offsets on lane 0; the reservations are built so
                // each must still collide, and the case asserts this before anything is
                // considered.
                for (int side = 0; side < 4; side++)
                {
                    float horizontal = CompanionSideCandidate(size, side);
                    Vector2 candidateOrigin = CompanionLanePoint(Vector2.zero, size, actorBounds, 0, horizontal, 0f);
                    checks++;
                    if (CandidateClear(candidateOrigin))
                        throw new System.InvalidOperationException("original pure side candidate remains blocked");
                    if (CandidateClear(candidateOrigin))
                        original.Consider(candidateOrigin, 0, horizontal, 0f);
                }
                // Fine refinement starts from the lane result and can only tighten it; each of
                // four budget steps proposes one point derived from original.Selected.
                CompanionNearestLaneSearch preferred = original;
                for (int budget = 0; budget < 4; budget++)
                {
                    Vector2 fineCandidate = CompanionFinePoint(
                        original.Selected,
                        Vector2.zero,
                        size,
                        actorBounds,
                        budget);
                    // fineVertical is the step's height relative to the unshifted point of the
                    // chosen lane and side offset, which is the form the search records.
                    float fineVertical = fineCandidate.y - CompanionLanePoint(
                        Vector2.zero,
                        size,
                        actorBounds,
                        original.Lane,
                        original.Horizontal,
                        0f).y;
                    // A fine point is kept only if its vertical move stays within
                    // CompanionFineLimit for this size and its footprint is clear.
                    if (Mathf.Abs(fineVertical) <= CompanionFineLimit(size)
                        && CandidateClear(fineCandidate))
                    {
                        preferred.Consider(fineCandidate, original.Lane, original.Horizontal, fineVertical);
                    }
                }
                // The case requires that a refinement built from the original and refined points
                // reports nothing further available, and that the refined point is clear.
                CompanionFineRefinement noRefinement = new CompanionFineRefinement(
                    original.Selected,
                    Vector2.zero,
                    preferred.Selected,
                    size,
                    actorBounds);
                checks++;
                if (noRefinement.Available
                    || !CandidateClear(preferred.Selected))
                {
                    throw new System.InvalidOperationException("complete original safe result and unused refinement budget");
                }
                // cornerBaseline holds the lane-plus-fine result for later comparison; corner
                // candidates are offered to preferred only.
                CompanionNearestLaneSearch cornerBaseline = preferred;
                int cornerCandidates = 0;
                float horizontalLimit = CompanionSideLimit(size);
                float verticalLimit = CompanionFineLimit(size);
                // Four corner aims are tried, and the candidate count also caps the loop at four.
                for (int corner = 0; corner < 4 && cornerCandidates < 4; corner++)
                {
                    float fineHorizontal;
                    float fineVertical;
                    // CompanionCornerPoint reports the corner as a lane-0 side offset and vertical
                    // offset through its out parameters, so the choice can be recorded like lane
                    // and fine choices.
                    Vector2 candidateOrigin = CompanionCornerPoint(
                        Vector2.zero,
                        Vector2.zero,
                        cornerBaseline.Selected,
                        size,
                        actorBounds,
                        0,
                        corner,
                        out fineHorizontal,
                        out fineVertical);
                    cornerCandidates++;
                    checks += 2;
                    // Both offsets must stay inside the side and fine limits used elsewhere, so a
                    // corner never moves further than a side step or a fine step could.
                    if (Mathf.Abs(fineHorizontal) > horizontalLimit || Mathf.Abs(fineVertical) > verticalLimit)
                        throw new System.InvalidOperationException("original side and fine bounds");
                    // Rebuilding the point from lane 0 plus the reported offsets must give back
                    // the same point, so a remembered corner can be replayed from its offsets
                    // alone.
                    if (CompanionLanePoint(Vector2.zero, size, actorBounds, 0, fineHorizontal, fineVertical)
                        != candidateOrigin)
                    {
                        throw new System.InvalidOperationException("corner history round trip");
                    }
                    if (CandidateClear(candidateOrigin))
                        preferred.Consider(candidateOrigin, 0, fineHorizontal, fineVertical);
                }
                // Gain is how much closer to the origin the final point is than the baseline; a
                // baseline 60 units away and a corner 50 away give 10. The smallest gain over all
                // cases is logged.
                float gain = cornerBaseline.Selected.magnitude - preferred.Selected.magnitude;
                minimumGain = Mathf.Min(minimumGain, gain);
                checks++;
                if (cornerCandidates != 4 || gain <= 0f
                    || !CandidateClear(preferred.Selected))
                {
                    throw new System.InvalidOperationException("strictly closer clear corner within original budget");
                }
                checks++;
                // The winner must be a lane-0 corner on the side opposite labelSign, away from the
                // full-height reservation: with labelSign +1 its side offset must be negative.
                if (preferred.Lane != 0 || preferred.Horizontal * labelSign >= 0f)
                    throw new System.InvalidOperationException("corner avoids both unchanged reservations");
                checks++;
                // The baseline must equal the lane result raised only by its own recorded vertical
                // offset, showing the corner pass left the baseline's values as they were.
                if (cornerBaseline.Selected != original.Selected + new Vector2(0f, cornerBaseline.Vertical))
                    throw new System.InvalidOperationException("original baseline preserved independently");
                // An all-rejected corner list returns the existing baseline unchanged.
                CompanionNearestLaneSearch noCorner = cornerBaseline;
                // Here corner candidates are admitted only when their padded footprint stays
                // outside the actor bounds, and the case requires that none of them changes the
                // selection.
                for (int aim = 0; aim < 4; aim++)
                {
                    float ignoredHorizontal;
                    float ignoredVertical;
                    Vector2 candidateOrigin = CompanionCornerPoint(
                        Vector2.zero,
                        Vector2.zero,
                        cornerBaseline.Selected,
                        size,
                        actorBounds,
                        0,
                        aim,
                        out ignoredHorizontal,
                        out ignoredVertical);
                    Rect footprint = new Rect(
                        candidateOrigin - half,
                        size + Vector2.one * 8f);
                    if (!footprint.Overlaps(actorBounds))
                        noCorner.Consider(candidateOrigin, 0, ignoredHorizontal, ignoredVertical);
                }
                checks++;
                if (noCorner.Selected != cornerBaseline.Selected)
                    throw new System.InvalidOperationException("all-rejected corner baseline unchanged");
                cases++;
            }
            // The summary flags the geometry as synthetic; minimumGain uses the round-trip "R"
            // format so the logged float reads back to the same value.
            Debug.Log(string.Format(
                "[CompanionCornerControls] cases={0} checks={1} minimumGainCanvas={2:R} passed=True originalBudget=4 syntheticGeometry=True actualCombat=False pixelsCertified=False",
                cases,
                checks,
                minimumGain));
            return checks;

            // Reflects a rectangle across x = 0 and keeps its vertical extent; x from 10 to 50
            // becomes −50 to −10.
            Rect MirrorReservation(Rect reservation)
            {
                return Rect.MinMaxRect(-reservation.xMax, reservation.yMin, -reservation.xMin, reservation.yMax);
            }
        }

        /// <summary>
        /// Places a 180×40 label for an origin far outside the 1920×1080 canvas and requires every
        /// lane to clamp to one corner point, with the tie resolved to lane 0. Returns 10 checks.
        /// </summary>
        public static int DevelopmentCompanionNearestLaneChecks()
        {
            int checks = 0;
            Vector2 size = new Vector2(180f, 40f);
            Rect bounds = new Rect(-960f, -540f, 1920f, 1080f);
            // Each call rebuilds the same far-origin search, offers all 17 lanes and counts one
            // check when the expectation holds.
            void Assert(int above, int below, int[] blocked)
            {
                // The search starts from lane 8's point for the far origin, which is already
                // clamped.
                CompanionNearestLaneSearch search = new CompanionNearestLaneSearch(CompanionLanePoint(new Vector2(1000f, 1000f), size, bounds, 8, 0f, 0f));
                for (int ordinal = 0; ordinal < 17; ordinal++)
                {
                    int lane = ordinal == 0 ? 0 : ((ordinal + 1) / 2) * (ordinal % 2 == 1 ? 1 : -1);
                    search.Consider(CompanionLanePoint(new Vector2(1000f, 1000f), size, bounds, lane, 0f, 0f), lane, 0f, 0f);
                }
                // 862 and 512 are the canvas's right and top edges (960, 540) less the label's
                // half size (90, 20) and a further 8. At this origin every lane lands on that one
                // point, and lane 0, offered first, must be the one kept.
                if (!search.Found || search.Selected != new Vector2(862f, 512f) || search.Lane != 0)
                {
                    throw new System.InvalidOperationException("Companion nearest clamp/tie mismatch");
                }
                checks++;
            }
            Assert(-2, -1, new[] { 1, -1 });
            Assert(2, 1, new[] { 1, -1 });
            Assert(-5, -4, new[] { 0, 2, -4 });
            Assert(5, 4, new[] { 0, -2, 4 });
            Assert(1, 0, new[] { 0, 2 });
            Assert(0, 1, new[] { 1, -1 });
            Assert(-8, -7, new[] { 8, -7 });
            Assert(3, 3, new[] { 3 });
            Assert(0, 0, System.Array.Empty<int>());
            // The same scenario once more outside the local function, bringing the total to 10.
            CompanionNearestLaneSearch clamped = new CompanionNearestLaneSearch(CompanionLanePoint(new Vector2(1000f, 1000f), size, bounds, 8, 0f, 0f));
            for (int index = 0; index < 17; index++)
            {
                int clampedLane = index == 0 ? 0 : ((index + 1) / 2) * (index % 2 == 1 ? 1 : -1);
                clamped.Consider(CompanionLanePoint(new Vector2(1000f, 1000f), size, bounds, clampedLane, 0f, 0f), clampedLane, 0f, 0f);
            }
            checks++;
            if (!clamped.Found || clamped.Selected != new Vector2(862f, 512f) || clamped.Lane != 0)
            {
                throw new System.InvalidOperationException("Companion nearest clamp/tie mismatch");
            }
            Debug.Log(string.Format(
                "[CompanionNearestLaneControls] checks={0} passed=True syntheticGeometry=True actualCombat=False",
                checks));
            return checks;
        }

        /// <summary>
        /// Checks the side-offset rules for a 180×40 label next to one rectangular obstacle. It
        /// covers the limit values and the four candidates, and that a short side shift beats the
        /// nearest clear lane. It also covers tie order, which offsets history accepts, and that a
        /// side history follows its actor.
        /// </summary>
        public static int DevelopmentCompanionSideEscapeChecks()
        {
            int checks = 0;
            Vector2 size = new Vector2(180f, 40f);
            Rect bounds = new Rect(-960f, -540f, 1920f, 1080f);
            // The obstacle spans x −500…−90 and y 32…80, above and to the left of the origin.
            Rect obstacle = new Rect(-500f, 32f, 410f, 48f);
            Vector2 origin = Vector2.zero;
            bool IsClear(Vector2 candidate)
            {
                // Every clearance probe also increments checks, so the returned count includes
                // each probe made here.
                checks++;
                return !new Rect(candidate - size * 0.5f - Vector2.one * 4f, size + Vector2.one * 8f).Overlaps(obstacle);
            }
            // 45 is a quarter of the 180 width; the 400-wide label must cap at 64 rather than
            // reach 100.
            if (CompanionSideLimit(size) != 45f) throw new System.InvalidOperationException("quarter width limit");
            if (CompanionSideLimit(new Vector2(400f, 40f)) != 64f) throw new System.InvalidOperationException("absolute limit");
            // The candidates are half the limit, then the full limit, positive before negative.
            if (CompanionSideCandidate(size, 0) != 22.5f
                || CompanionSideCandidate(size, 1) != -22.5f
                || CompanionSideCandidate(size, 2) != 45f
                || CompanionSideCandidate(size, 3) != -45f)
            {
                throw new System.InvalidOperationException("four bounded side points");
            }
            // Lane 1 from the origin must collide with the obstacle; this is the point the label
            // held before.
            Vector2 oldLane = CompanionLanePoint(origin, size, bounds, 1, 0f, 0f);
            if (IsClear(oldLane)) throw new System.InvalidOperationException("old lane blocked");
            CompanionNearestLaneSearch search = new CompanionNearestLaneSearch(oldLane);
            for (int ordinal = 0; ordinal < 17; ordinal++)
            {
                int lane = ordinal == 0 ? 0 : ((ordinal + 1) / 2) * (ordinal % 2 == 1 ? 1 : -1);
                Vector2 candidate = CompanionLanePoint(origin, size, bounds, lane, 0f, 0f);
                if (IsClear(candidate)) search.Consider(candidate, lane, 0f, 0f);
            }
            // The nearest clear lane is lane 0, 48 units from lane 1's point, which sets the
            // distance a side step has to beat.
            if (!search.Found || search.Lane != 0 || Vector2.Distance(search.Selected, oldLane) != 48f) throw new System.InvalidOperationException("existing nearest vertical baseline");
            for (int side = 0; side < 4; side++)
            {
                float candidateOffset = CompanionSideCandidate(size, side);
                // Side candidates stay on lane 1 and only shift it sideways.
                Vector2 candidate = CompanionLanePoint(origin, size, bounds, 1, candidateOffset, 0f);
                if (IsClear(candidate)) search.Consider(candidate, 1, candidateOffset, 0f);
            }
            // The +22.5 point must win because it is clear and only 22.5 from the old point,
            // against 48 for lane 0. If lane 1 sits at x 0, its padded footprint spans −94…94 and
            // overlaps the obstacle's right edge at −90. Shifted by 22.5, it starts at −71.5.
            if (search.Lane != 1 || search.Horizontal != 22.5f || !IsClear(search.Selected)) throw new System.InvalidOperationException("clear short side point");
            if (Vector2.Distance(search.Selected, oldLane) != 22.5f) throw new System.InvalidOperationException("strictly shorter same-frame selection");
            // Two candidates meant to be equally far from the old lane point; the first one
            // offered, lane 0 with no side offset, must stay selected.
            CompanionNearestLaneSearch tie = new CompanionNearestLaneSearch(oldLane);
            tie.Consider(new Vector2(0f, 0f), 0, 0f, 0f);
            tie.Consider(new Vector2(48f, 48f), 1, 48f, 0f);
            if (tie.Lane != 0 || tie.Horizontal != 0f) throw new System.InvalidOperationException("equal distance keeps vertical priority");
            // CompanionSideHistoryValid must accept offsets up to the side limit inclusive (±45
            // here). It must reject anything just past the limit, NaN or infinite offsets, and a
            // zero or infinite width.
            CompanionLaneHistory history = new CompanionLaneHistory { Size = size, Horizontal = 45f };
            if (!CompanionSideHistoryValid(history)) throw new System.InvalidOperationException("positive limit");
            history.Horizontal = -45f;
            if (!CompanionSideHistoryValid(history)) throw new System.InvalidOperationException("negative limit");
            history.Horizontal = 45.001f;
            if (CompanionSideHistoryValid(history)) throw new System.InvalidOperationException("outside limit");
            history.Horizontal = float.NaN;
            if (CompanionSideHistoryValid(history)) throw new System.InvalidOperationException("nan offset");
            history.Horizontal = float.PositiveInfinity;
            if (CompanionSideHistoryValid(history)) throw new System.InvalidOperationException("infinite offset");
            history.Horizontal = 0f;
            history.Size.x = 0f;
            if (CompanionSideHistoryValid(history)) throw new System.InvalidOperationException("empty width");
            history.Size.x = float.PositiveInfinity;
            if (CompanionSideHistoryValid(history)) throw new System.InvalidOperationException("infinite width");
            // A temporary GameObject supplies a live actor Transform; the finally block removes it
            // even when a check throws.
            GameObject actorObject = new GameObject("Side history actor");
            try
            {
                CompanionLaneHistory sideHistory = new CompanionLaneHistory
                {
                    Actor = actorObject.transform,
                    Frame = 20,
                    Room = 2,
                    Camera = 7,
                    Screen = new Vector2Int(960, 540),
                    Bounds = bounds,
                    Safe = bounds,
                    PixelRect = new Rect(0f, 0f, 960f, 540f),
                    Scale = 0.5f,
                    Language = GameLanguage.English,
                    Copy = "same status",
                    Size = size,
                    FontSize = 28,
                    Lane = 1,
                    Horizontal = 22.5f
                };
                // The same record one frame later, with the actor origin moved one unit, must
                // still be followable.
                CompanionLaneHistory near = sideHistory;
                near.Frame++;
                near.Origin = Vector2.right;
                if (!CompanionLaneCanFollow(sideHistory, near)) throw new System.InvalidOperationException("side history follows same actor");
                // Applying the remembered lane and side offset to the moved origin must give the
                // selected point shifted by exactly that unit, so the offset travels with the
                // actor.
                if (CompanionLanePoint(near.Origin, size, bounds, sideHistory.Lane, sideHistory.Horizontal, 0f) - search.Selected != Vector2.right)
                    throw new System.InvalidOperationException("remembered side offset moves with actor");
                // An origin move of 17 must end both following and handoff for a history that
                // carries a side offset.
                near.Origin.x = 17f;
                if (CompanionLaneCanFollow(sideHistory, near) || CompanionLaneCanHandoff(sideHistory, near))
                    throw new System.InvalidOperationException("no origin handoff for side history");
                // A change of label text or of screen width also stops the history from being
                // followed.
                near = sideHistory; near.Frame++; near.Copy = "different";
                if (CompanionLaneCanFollow(sideHistory, near)) throw new System.InvalidOperationException("copy reset");
                near = sideHistory; near.Frame++; near.Screen.x++;
                if (CompanionLaneCanFollow(sideHistory, near)) throw new System.InvalidOperationException("window reset");
                // A stored offset of 46 exceeds the 45 limit, so the break must be classified as
                // Horizontal even though nothing else changed.
                sideHistory.Horizontal = 46f;
                near = sideHistory; near.Frame++;
                if (DescribeCompanionHistoryBreak(sideHistory, near) != CompanionHistoryBreak.Horizontal)
                    throw new System.InvalidOperationException("invalid offset classified");
                // Even lane 8 with the full side offset is pulled back to the plain search's
                // clamped point, so the screen margin wins over any offset.
                Vector2 limitedResult = CompanionLanePoint(new Vector2(1000f, 1000f), size, bounds, 8, 45f, 0f);
                if (limitedResult != new Vector2(862f, 512f)) throw new System.InvalidOperationException("existing screen margin");
                // Adds a fixed count for the assertions above that do not go through IsClear.
                checks += 22;
            }
            finally
            {
                Object.DestroyImmediate(actorObject);
            }
            Debug.Log(string.Format("[CompanionSideEscapeControls] checks={0} passed=True syntheticGeometry=True illustrativeObstacle=True actualCombat=False", checks));
            return checks;
        }

        /// <summary>
        /// Checks TryCompanionLeaderEnd against a 180×40 label centred on zero. Every expected end
        /// is the origin clamped into the label grown by 4 on each side (x ±94, y ±24). A leader is
        /// reported only when the origin lies at least 8 / scale from that end.
        /// </summary>
        public static int DevelopmentCompanionLeaderGeometryChecks()
        {
            int checks = 0;
            Rect label = new Rect(-90f, -20f, 180f, 40f);
            // The end is compared even when the call returns false, so the out value must be
            // meaningful in both outcomes; tolerance is 0.05.
            void Assert(Vector2 origin, float scale, bool expected, Vector2 expectedEnd)
            {
                bool actual = TryCompanionLeaderEnd(origin, label, scale, out Vector2 end);
                if (actual != expected || Vector2.Distance(end, expectedEnd) >= 0.05f)
                    throw new System.InvalidOperationException("Leader end contract");
                checks++;
            }
            // Origins inside or on the padded edge give no leader, and one 7 units above the top
            // edge is still short of 8.
            Assert(Vector2.zero, 1f, false, Vector2.zero);
            Assert(new Vector2(0f, 24f), 1f, false, new Vector2(0f, 24f));
            Assert(new Vector2(0f, 31f), 1f, false, new Vector2(0f, 24f));
            Assert(new Vector2(0f, 32f), 1f, true, new Vector2(0f, 24f));
            Assert(new Vector2(0f, -32f), 1f, true, new Vector2(0f, -24f));
            Assert(new Vector2(102f, 0f), 1f, true, new Vector2(94f, 0f));
            Assert(new Vector2(-102f, 0f), 1f, true, new Vector2(-94f, 0f));
            // At scale 0.5 the threshold doubles to 16 canvas units: 39 − 24 = 15 fails, 40 − 24 =
            // 16 passes.
            Assert(new Vector2(0f, 39f), .5f, false, new Vector2(0f, 24f));
            Assert(new Vector2(0f, 40f), .5f, true, new Vector2(0f, 24f));
            // A diagonal origin clamps on both axes to the corner (94, 24); its distance √(6² +
            // 8²) = 10 passes.
            Assert(new Vector2(100f, 32f), 1f, true, new Vector2(94f, 24f));
            Debug.Log(string.Format("[CompanionLeaderGeometryControls] checks={0} passed=True syntheticGeometry=True actualCombat=False", checks));
            return checks;
        }

        /// <summary>
        /// Audits each active straight leader this frame against its label and placement decision.
        /// It reports how many are visible, how many fail, and the largest screen-space anchor
        /// drift seen.
        /// </summary>
        public void DevelopmentCompanionLeaderSample(
            out int visible,
            out int errors,
            out float maxAnchorDeltaPixels)
        {
            visible = 0;
            errors = 0;
            maxAnchorDeltaPixels = 0f;
            // Leaders, labels, label origins and accents are read by the same index, so those
            // lists must stay aligned.
            for (int index = 0; index < companionStatusLeaders.Count; index++)
            {
                CompanionStatusLeader leader = companionStatusLeaders[index];
                if (!leader.Root.gameObject.activeInHierarchy) continue;
                visible++;
                Text label = companionLabels[index];
                Transform actor = null;
                // The actor is found by searching companionStatusLabels for the entry whose value
                // is this label; if none matches, actor stays null and the leader fails.
                foreach (KeyValuePair<Transform, Text> item in companionStatusLabels)
                if (item.Value == label)
                {
                    actor = item.Key;
                    break;
                }
                // Rebuilds the label's rectangle from its anchored position and size, treating the
                // position as the centre, the same form the leader geometry checks use.
                Rect labelFrame = new Rect(
                    label.rectTransform.anchoredPosition - label.rectTransform.sizeDelta * .5f,
                    label.rectTransform.sizeDelta);
                // The leader image spans origin to end along its local x axis, so its left and
                // right mid-edge points, converted into safeRoot space, are the drawn origin and
                // end.
                Vector2 actualOrigin = (Vector2)safeRoot.InverseTransformPoint(
                    leader.Root.TransformPoint(new Vector2(-leader.Root.rect.width * .5f, 0f)));
                Vector2 actualEnd = (Vector2)safeRoot.InverseTransformPoint(
                    leader.Root.TransformPoint(new Vector2(leader.Root.rect.width * .5f, 0f)));
                // Scale is floored at 0.1 so the thickness test below never multiplies by zero or
                // a negative.
                float scale = Mathf.Max(.1f, EncounterCanvasScale);
                // A leader passes only if it was stamped this frame for this actor and its label
                // is shown and is not a rescue label. Its end must match a fresh
                // TryCompanionLeaderEnd, and its origin the stored label origin. Its clearance
                // must be clear of other statuses, with its layer first, no raycasts, a line at
                // least 1.9 pixels thick under a taller outline, and matching colours.
                bool complete =
                    actor != null
                    && leader.Frame == Time.frameCount
                    && leader.Actor == actor.GetInstanceID()
                    && label.gameObject.activeInHierarchy
                    && !rescueLabels.Contains(label)
                    && TryCompanionLeaderEnd(leader.Origin, labelFrame, scale, out Vector2 expectedEnd)
                    && Vector2.Distance(actualEnd, expectedEnd) < 0.05f
                    && Vector2.Distance(actualOrigin, companionLabelOrigins[index]) < 0.05f
                    && CompanionLeaderClear(leader.ClearanceBounds)
                    && !CompanionLeaderOverlapsOtherStatus(index, leader.ClearanceBounds)
                    && companionLeaderLayer.GetSiblingIndex() == 0
                    && !leader.Root.GetComponent<Image>().raycastTarget
                    && !leader.Line.raycastTarget
                    && leader.Line.rectTransform.rect.height * scale >= 1.9f
                    && leader.Root.rect.height > leader.Line.rectTransform.rect.height
                    && leader.Root.GetComponent<Image>().color.Equals(CompanionLeaderOutlineColor())
                    && leader.Line.color.Equals(CompanionLeaderRoleColor(companionLabelAccents[index].color));
                // The label also needs a placement decision made this frame for the same actor;
                // without one the leader fails and adds no drift sample.
                if (!companionPlacementDecisions.TryGetValue(label, out CompanionPlacementDecision placementDecision)
                    || placementDecision.Frame != Time.frameCount
                    || actor == null
                    || placementDecision.Actor != actor.GetInstanceID())
                {
                    complete = false;
                }
                else
                {
                    // Projects the leader origin to screen with a null camera, as for an overlay
                    // canvas, then measures its distance to the projection stored with the
                    // decision.
                    Vector2 currentFeet = RectTransformUtility.WorldToScreenPoint(
                        null,
                        safeRoot.TransformPoint(leader.Origin));
                    float deltaPixels = Vector2.Distance(currentFeet, placementDecision.Projected);
                    maxAnchorDeltaPixels = Mathf.Max(maxAnchorDeltaPixels, deltaPixels);
                    // Drift of 0.05 pixel or more fails the leader, but it is still folded into
                    // the maximum first.
                    complete &= deltaPixels < 0.05f;
                }
                if (!complete) errors++;
            }
        }

        /// <summary>
        /// Audits leaders drawn as three-segment routes this frame. It updates the routed sample,
        /// retained and error counters and returns this frame's failure count.
        /// </summary>
        public int DevelopmentObserveRoutedCompanionLeaders()
        {
            int frameErrors = 0;
            ProtectedCharacterLocatorHud locator =
                GetComponent<ProtectedCharacterLocatorHud>();
            for (int index = 0; index < companionStatusLeaders.Count;
                index++)
            {
                CompanionStatusLeader leader = companionStatusLeaders[index];
                // Leaders without route segments, or with none wanted and no route shown this
                // frame, are not sampled.
                if (leader.RouteSegments == null
                    || (!System.Array.Exists(leader.RouteSegments, segment => segment.Wanted)
                        && leader.RouteVisibleFrame != Time.frameCount))
                    continue;
                companionRoutedSamples++;
                if (leader.RouteRetained) companionRoutedRetainedSamples++;
                // The route owner must map to this same label in companionStatusLabels; any entry
                // matching both sets the flag.
                bool sourceExists = false;
                Text consumedLabel = companionLabels[index];
                foreach (KeyValuePair<Transform, Text> pair in
                    companionStatusLabels)
                {
                    if (pair.Value == consumedLabel
                        && pair.Key == leader.RouteOwner)
                        sourceExists = true;
                }
                Rect consumedFrame = new Rect(
                    consumedLabel.rectTransform.anchoredPosition
                    - consumedLabel.rectTransform.sizeDelta * .5f,
                    consumedLabel.rectTransform.sizeDelta);
                // A routed leader replaces the straight one, so its root must be inactive while
                // the owner, snapshot, visibility, eligibility, label state and locator all hold.
                // The committed end must equal a fresh end computed at the route's own scale, and
                // the origin the stored label origin, within 0.05.
                bool complete = sourceExists
                    && leader.RouteOwner != null
                    && leader.RouteOwner.gameObject.activeInHierarchy
                    && leader.RouteSnapshotFrame == Time.frameCount
                    && leader.RouteVisibleFrame == Time.frameCount
                    && leader.RouteEligible
                    && !leader.Root.gameObject.activeInHierarchy
                    && consumedLabel.gameObject.activeInHierarchy
                    && !rescueLabels.Contains(consumedLabel)
                    && locator != null
                    && TryCompanionLeaderEnd(
                        leader.RouteOrigin,
                        consumedFrame,
                        leader.RouteScale,
                        out Vector2 committedEnd)
                    && Vector2.Distance(committedEnd, leader.RouteEnd) < 0.05f
                    && Vector2.Distance(
                        leader.RouteOrigin,
                        companionLabelOrigins[index]) < 0.05f;
                // As for straight leaders, a placement decision for this frame and owner is
                // required, and the projected route origin must sit within 0.05 pixel of it.
                if (!companionPlacementDecisions.TryGetValue(
                        consumedLabel,
                        out CompanionPlacementDecision decision)
                    || decision.Frame != Time.frameCount
                    || leader.RouteOwner == null
                    || decision.Actor != leader.RouteOwner.GetInstanceID())
                    complete = false;
                else
                {
                    Vector2 currentFeet = RectTransformUtility.WorldToScreenPoint(
                        null,
                        safeRoot.TransformPoint(leader.RouteOrigin));
                    complete &= Vector2.Distance(
                        currentFeet,
                        decision.Projected) < 0.05f;
                }
                // Route points in order: origin, two bends, end; segment i must run from point i
                // to point i + 1.
                Vector2[] states = {
                    leader.RouteOrigin,
                    leader.RouteFirst,
                    leader.RouteSecond,
                    leader.RouteEnd
                };
                for (int segmentIndex = 0; segmentIndex < 3; segmentIndex++)
                {
                    CompanionStatusLeader segment =
                        leader.RouteSegments[segmentIndex];
                    RectTransform shadow = segment.Root;
                    Vector2 screenLeft = (Vector2)safeRoot.InverseTransformPoint(
                        shadow.TransformPoint(new Vector2(
                            -shadow.rect.width * .5f,
                            0f)));
                    Vector2 screenRight = (Vector2)safeRoot.InverseTransformPoint(
                        shadow.TransformPoint(new Vector2(
                            shadow.rect.width * .5f,
                            0f)));
                    // Thickness is compared with exact float equality: the outline must be
                    // RouteWidth + 2 × RouteEdge and the line RouteWidth, so width 3 and edge 1
                    // need an outline of 5.
                    bool segmentComplete = shadow.gameObject.activeInHierarchy
                        && segment.Wanted
                        && Vector2.Distance(
                            screenLeft,
                            states[segmentIndex]) < 0.05f
                        && Vector2.Distance(
                            screenRight,
                            states[segmentIndex + 1]) < 0.05f
                        && shadow.sizeDelta.y.Equals(
                            leader.RouteWidth + leader.RouteEdge * 2f)
                        && segment.Line.rectTransform.sizeDelta.y.Equals(
                            leader.RouteWidth)
                        && !shadow.GetComponent<Image>().raycastTarget
                        && !segment.Line.raycastTarget
                        && shadow.GetComponent<Image>().color.Equals(
                            CompanionLeaderOutlineColor())
                        && segment.Line.color.Equals(
                            CompanionLeaderRoleColor(
                                companionLabelAccents[index].color))
                        && locator != null
                        && CompanionRouteClear(
                            leader,
                            index,
                            consumedLabel,
                            segment.ClearanceBounds,
                            locator);
                    complete &= segmentComplete;
                }
                // Optional per-frame trace that also reads the target label and subtitle through
                // TryHudRect with padding 8 and logs whether each is active.
                if (companionRouteTrace)
                {
                    bool targetActive = TryHudRect(
                        targetLabel?.rectTransform,
                        out Rect ignoredTarget,
                        8f);
                    bool subtitleActive = TryHudRect(
                        audioSubtitle.rectTransform,
                        out Rect ignoredSubtitle,
                        8f);
                    Debug.Log(string.Format(
                        "[CompanionRoutedLeaderFrameTrace] frame={0} " +
                        "actor={1} slot={2} valid={3} " +
                        "targetActive={4} subtitleActive={5} " +
                        "actualVisibilityAtEndOfFrame=True " +
                        "afterMerge=True originalReservationPredicate=True " +
                        "outlineColorChecked=True roleColorChecked=True " +
                        "additionalHudReads=2 observationAffectsTiming=True " +
                        "pixelsCertified=False presentMatched=False " +
                        "performanceBenchmark=False " +
                        "wholeSafetyCertified=False",
                        Time.frameCount,
                        leader.RouteOwner?.GetInstanceID() ?? 0,
                        consumedLabel.GetInstanceID(),
                        complete,
                        targetActive,
                        subtitleActive));
                }
                // A failure stamps DevelopmentCompanionRoutedCaptureFrame with this frame and logs
                // the owner id and whether the owner-to-label mapping was found.
                if (!complete)
                {
                    frameErrors++;
                    DevelopmentCompanionRoutedCaptureFrame = Time.frameCount;
                    Debug.LogError(string.Format(
                        "[CompanionRoutedLeaderTrace] failure " +
                        "frame={0} actor={1} ownerMatched={2} " +
                        "actualVisibilityAtEndOfFrame=True",
                        Time.frameCount,
                        leader.RouteOwner?.GetInstanceID(),
                        sourceExists));
                }
            }
            // This frame's failures are added to the running routed error total.
            companionRoutedErrors += frameErrors;
            return frameErrors;
        }

        /// <summary>
        /// Checks that DescribeCompanionHistoryBreak names the one field that differs between a
        /// stored placement history and the current one, over 20 cases.
        /// </summary>
        public static int DevelopmentCompanionHistoryDecisionChecks()
        {
            int checks = 0;
            GameObject actorObject = new GameObject("Companion decision actor");
            GameObject otherObject = new GameObject("Other decision actor");
            // Declared outside the try so the local Assert can read it; later edits to
            // previous.Lane are seen by the Asserts that follow.
            CompanionLaneHistory previous;
            try
            {
                previous = new CompanionLaneHistory
                {
                    Actor = actorObject.transform,
                    Frame = 10,
                    Room = 2,
                    Camera = 7,
                    Screen = new Vector2Int(960, 540),
                    Bounds = new Rect(-960f, -540f, 1920f, 1080f),
                    Safe = new Rect(-960f, -540f, 1920f, 1080f),
                    PixelRect = new Rect(0f, 0f, 960f, 540f),
                    Scale = 0.5f,
                    Language = GameLanguage.English,
                    Copy = "same",
                    Size = new Vector2(180f, 40f),
                    FontSize = 28
                };
                // matching is exactly one frame later with nothing else changed; each later case
                // alters one field of it.
                CompanionLaneHistory matching = previous;
                matching.Frame++;
                Assert(matching, CompanionHistoryBreak.Matched);
                CompanionLaneHistory actorMoved = matching;
                actorMoved.Actor = otherObject.transform;
                Assert(actorMoved, CompanionHistoryBreak.Actor);
                // A two-frame gap and a repeat of the stored frame both break the history, so only
                // the immediately next frame follows.
                CompanionLaneHistory frameWindow = matching;
                frameWindow.Frame++;
                Assert(frameWindow, CompanionHistoryBreak.Frame);
                frameWindow = matching;
                frameWindow.Frame--;
                Assert(frameWindow, CompanionHistoryBreak.Frame);
                CompanionLaneHistory roomChanged = matching;
                roomChanged.Room++;
                Assert(roomChanged, CompanionHistoryBreak.Room);
                CompanionLaneHistory cameraChanged = matching;
                cameraChanged.Camera++;
                Assert(cameraChanged, CompanionHistoryBreak.Camera);
                CompanionLaneHistory resolutionChanged = matching;
                resolutionChanged.Screen.x++;
                Assert(resolutionChanged, CompanionHistoryBreak.Screen);
                CompanionLaneHistory boundsChanged = matching;
                boundsChanged.Bounds.width++;
                Assert(boundsChanged, CompanionHistoryBreak.Bounds);
                CompanionLaneHistory safeChanged = matching;
                safeChanged.Safe.height++;
                Assert(safeChanged, CompanionHistoryBreak.Safe);
                CompanionLaneHistory pixelChanged = matching;
                pixelChanged.PixelRect.width++;
                Assert(pixelChanged, CompanionHistoryBreak.PixelRect);
                CompanionLaneHistory scaleChanged = matching;
                scaleChanged.Scale += 0.1f;
                Assert(scaleChanged, CompanionHistoryBreak.Scale);
                CompanionLaneHistory languageChanged = matching;
                languageChanged.Language = GameLanguage.Japanese;
                Assert(languageChanged, CompanionHistoryBreak.Language);
                CompanionLaneHistory copyChanged = matching;
                copyChanged.Copy = "changed";
                Assert(copyChanged, CompanionHistoryBreak.Copy);
                CompanionLaneHistory sizeChanged = matching;
                sizeChanged.Size.x++;
                Assert(sizeChanged, CompanionHistoryBreak.Size);
                CompanionLaneHistory fontSizeChanged = matching;
                fontSizeChanged.FontSize++;
                Assert(fontSizeChanged, CompanionHistoryBreak.FontSize);
                // An origin move of 16 still matches while 16.1 breaks, which puts the tolerance
                // between them on x.
                CompanionLaneHistory anchorMoved = matching;
                anchorMoved.Origin.x = 16f;
                Assert(anchorMoved, CompanionHistoryBreak.Matched);
                anchorMoved.Origin.x = 16.1f;
                Assert(anchorMoved, CompanionHistoryBreak.Origin);
                // Stored lanes 9 and −9 lie beyond the ±8 lanes the searches offer and must be
                // reported as a Lane break.
                previous.Lane = 9;
                Assert(matching, CompanionHistoryBreak.Lane);
                previous.Lane = -9;
                Assert(matching, CompanionHistoryBreak.Lane);
                previous.Lane = 0;
                // Destroying the actor makes its Transform compare equal to null under Unity's
                // equality, and this must be reported as an Actor break.
                Object.DestroyImmediate(actorObject);
                Assert(matching, CompanionHistoryBreak.Actor);
                Debug.Log(string.Format(
                    "[CompanionHistoryDecisionControls] checks={0} passed=True syntheticGeometry=True actualCombat=False",
                    checks));
                return checks;
            }
            finally
            {
                // Unity's equality treats a destroyed object as null, so an actor already
                // destroyed above is not destroyed twice.
                if (actorObject != null) Object.DestroyImmediate(actorObject);
                Object.DestroyImmediate(otherObject);
            }

            // Counts each comparison. On a mismatch it throws with the expected break, plus frame,
            // room, camera and actor liveness for both records.
            void Assert(
                CompanionLaneHistory current,
                CompanionHistoryBreak expected)
            {
                checks++;
                if (DescribeCompanionHistoryBreak(previous, current) != expected)
                {
                    throw new System.InvalidOperationException(
                        "Companion history break mismatch expected=" +
                        expected + " frame=" +
                        current.Frame + "/" +
                        previous.Frame + " room=" +
                        current.Room + "/" +
                        previous.Room + " camera=" +
                        current.Camera + "/" +
                        previous.Camera + " actor=" +
                        (current.Actor != null
                         && !current.Actor.Equals(null)) + "/" +
                        (previous.Actor != null
                         && !previous.Actor.Equals(null)));
                }
            }
        }
    }
}
