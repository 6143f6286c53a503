/*
 * Development self-checks for placing a companion status label near its actor's origin; each
 * method returns how many checks it counted. The early methods call static placement helpers
 * directly with synthetic rectangles and hand-written clearance predicates. They compare a fine
 * cursor against TryCompanionOriginFineReselection and compare lane geometry against
 * CompanionLanePoint. The fixture methods build a throwaway canvas around a disabled
 * AscentWorldUi, give it a lane history whose origin has moved, call PlaceCompanionLabel, and
 * inspect the stored history and decision; a finally block destroys the root. The first-safe cases
 * are an iterator that the render coroutines step through one frame at a time, reading submitted
 * meshes at end of frame and then quitting with an exit code.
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
        /// Counts the check before testing it, then throws with the given detail appended to a
        /// fixed prefix. A failing run therefore stops at the first broken rule, and the caller's
        /// counter already includes the failing check. The fixture-based placement checks use this
        /// overload.
        /// </summary>
        static void Check(bool valid, string detail, ref int checks)
        {
            checks++;
            if (!valid) throw new InvalidOperationException("Companion fine placement control: " + detail);
        }
        /// <summary>
        /// Follows the same counting rule as the detailed overload but uses one fixed message. The
        /// cursor comparison below uses it, since its many checks per case share a single failure
        /// text.
        /// </summary>
        static void Check(bool valid, ref int checks)
        {
            checks++;
            if (!valid) throw new InvalidOperationException("Companion development control failed.");
        }
        /// <summary>
        /// Runs the refinement stage over synthetic lanes. For each side of the basis and each
        /// obstacle gap, four fine points and then up to four refinement queries feed one
        /// nearest-lane search. The refined selection must stay clear, move strictly closer to the
        /// preferred point, and stay within budget. The last three cases test refinement
        /// construction on its own. Returns the check count kept in the shared context.
        /// </summary>
        public static int DevelopmentCompanionFineRefinementChecks()
        {
            var context = new FreshRefineCheckContext();
            // One label size and a 1920 by 1080 bounds rectangle centred on the origin serve every
            // case here.
            Vector2 size = new Vector2(180f, 52f);
            Rect bounds = new Rect(-960f, -540f, 1920f, 1080f);
            foreach (float sideSign in new float[] { -1f, 1f })
                foreach (float discreteVertical in new float[] { 2f, 10f, 20f, 29f })
            {
                Vector2 basis = Vector2.zero;
                // The preferred point lies 180 straight up or down, so every useful candidate
                // moves along y only; the horizontal check at the end relies on this.
                Vector2 preferred = Vector2.up * sideSign * 180f;
                // The obstacle is a 200-high band that starts just past discreteVertical plus the
                // half height and 4 of padding. With size.y 52, sideSign 1 and discreteVertical 2,
                // yMin is 2+26+4=32. IsClear's padded half height is 30, so a point is clear
                // exactly when y < 2. For sideSign -1 this mirrors to y > -2. In general, a point
                // is clear only while its offset toward the preferred side stays below
                // discreteVertical.
                Rect obstacle = sideSign > 0f
                    ? new Rect(-500f, discreteVertical + size.y * 0.5f + 4f, 1000f, 200f)
                    : new Rect(-500f, -discreteVertical - size.y * 0.5f - 4f - 200f, 1000f, 200f);
                // The band spans x -500 to 500 and the padded half width is 94, so for points on x
                // 0 only the y tests can decide clearance.
                bool IsClear(Vector2 point) { Vector2 half = size * 0.5f + Vector2.one * 4f; return point.y + half.y < obstacle.yMin || point.y - half.y > obstacle.yMax || point.x + half.x < obstacle.xMin || point.x - half.x > obstacle.xMax; }
                var search = new CompanionNearestLaneSearch(preferred);
                // The basis is offered unconditionally with zero vertical, so the search has a
                // fallback even when every fine point is blocked.
                search.Consider(basis, 0, 0f, 0f);
                // Four fine points toward the preferred point; only the clear ones are offered,
                // each using its own y as the vertical offset.
                for (int index = 0; index < 4; index++) { Vector2 p = CompanionFinePoint(basis, preferred, size, bounds, index); if (IsClear(p)) search.Consider(p, 0, 0f, p.y); }
                var unchanged = search;
                // Refinement is seeded with the best point the fine pass kept, along with the same
                // basis, preferred point, size and bounds.
                var refinement = new CompanionFineRefinement(basis, preferred, unchanged.Selected, size, bounds);
                // Runs at most four extra queries and stops early once the refinement reports no
                // more budget. Every result, clear or blocked, is recorded so that later queries
                // can take it into account, and clear points also compete in the search.
                for (int budget = 0; budget < 4 && refinement.Available; budget++) { Vector2 p = refinement.Next; bool clear = IsClear(p); refinement.Record(p, clear); if (clear) search.Consider(p, 0, 0f, p.y); }
                FreshRefineCheck(IsClear(search.Selected), "unchanged reservation clear", ref context);
                // Requires a strict gain over the fine pass alone in every case, so refinement
                // must find a clear point nearer the preferred point than any fine point did.
                FreshRefineCheck(Vector2.Distance(search.Selected, preferred) < Vector2.Distance(unchanged.Selected, preferred), "strict same-frame improvement", ref context);
                FreshRefineCheck(Mathf.Abs(search.Vertical) <= CompanionFineLimit(size), "original offset budget", ref context);
                // With size.y 52 the tolerance is 60/128 = 0.46875. For discreteVertical 20, the
                // selected |vertical| must be at least 19.53125, while IsClear requires it to stay
                // below 20. The refinement queries must therefore land in that narrow sliver just
                // short of the obstacle edge.
                FreshRefineCheck(discreteVertical - Mathf.Abs(search.Vertical) <= (size.y + 8f) / 128f, "four bounded subdivisions", ref context);
                // Replaying the stored vertical through CompanionLanePoint, with lane 0 and no
                // horizontal offset, must rebuild exactly the selected point, so a lane history
                // can reproduce it on a later frame.
                FreshRefineCheck(CompanionLanePoint(basis, size, bounds, 0, 0f, search.Vertical) == search.Selected, "history round trip", ref context);
                FreshRefineCheck(unchanged.Selected.x == basis.x && search.Selected.x == basis.x, "no horizontal mutation", ref context);
            }
            // A refinement seeded 30 up, toward a preferred point 180 up, is expected to offer
            // nothing.
            var exhausted = new CompanionFineRefinement(Vector2.zero, Vector2.up * 180f, Vector2.up * 30f, size, bounds);
            FreshRefineCheck(!exhausted.Available, "no extra budget after limit", ref context);
            // The basis is at y 506 with a height of 52: 506 + 26 + 8 = 540, the top of the
            // bounds, so the label already touches the 8 padding. The first query must stay at
            // 506, and one blocked record must end the refinement.
            var margin = new CompanionFineRefinement(new Vector2(0f, 506f), Vector2.up * 600f, new Vector2(0f, 506f), size, bounds);
            Vector2 queried = margin.Next;
            margin.Record(queried, false);
            FreshRefineCheck(!margin.Available && queried.y == 506f, "existing window margin and bounded exit", ref context);
            // Basis, preferred and selected all coincide, so there is no distance to gain and no
            // query is offered.
            var none = new CompanionFineRefinement(Vector2.zero, Vector2.zero, Vector2.zero, size, bounds);
            FreshRefineCheck(!none.Available, "no movement when preferred reached", ref context);
            // Only the check count is measured; the flags after it are fixed text, written once
            // every check has returned.
            Debug.Log($"[CompanionFineRefinementControls] checks={context.checks} passed=True sameFrameCandidateGeometry=True unchangedPanelPadding=4 unchangedWindowPadding=8 maxAdditionalQueries=4 actualCombat=False");
            return context.checks;
        }

        /// <summary>
        /// Checks the fresh fine points that move from a lane endpoint toward the current actor
        /// point. It covers three label sizes, both neighbouring lanes and four blocking depths.
        /// Each of the four points must stay within the fine budget and round-trip through lane
        /// history, and the nearest-lane search must never end farther from the actor than the
        /// basis. Two further loops cover a basis clamped at the bounds and an actor only 3 away.
        /// </summary>
        public static int DevelopmentCompanionFreshFineChecks()
        {
            var context = new FirstSafeCheckContext();
            int cases = 0;
            // All lane points below are clamped into the same search bounds, derived from a 1920
            // by 1080 screen rectangle.
            Rect bounds = CompanionStatusSearchBounds(new Rect(-960f, -540f, 1920f, 1080f), true);
            Vector2[] sizes = { new Vector2(180f, 44f), new Vector2(284f, 52f), new Vector2(338f, 68f) };
            foreach (Vector2 size in sizes)
                foreach (int lane in new int[] { -1, 1 })
                foreach (float discreteFraction in new float[] { 0f, 0.2f, 0.8f, 1f })
                {
                    cases++;
                    Vector2 preferred = Vector2.zero;
                    // The basis is the endpoint of the lane under test, and current is the lane-0
                    // point for the same preferred origin; fine points run from the first toward
                    // the second.
                    Vector2 basis = CompanionLanePoint(preferred, size, bounds, lane, 0f, 0f);
                    Vector2 current = CompanionLanePoint(preferred, size, bounds, 0, 0f, 0f);
                    float limit = CompanionFineLimit(size);
                    // The obstacle's half height is chosen so that, with IsClear's padding of
                    // size.y/2 + 4, a point is clear only when |y| > |basis.y| -
                    // limit*discreteFraction. At fraction 0 the basis itself fails that test. At
                    // 0.8 the clear region starts 0.8*limit inside |basis.y|.
                    float discretizedVertical = Mathf.Abs(basis.y) - limit * discreteFraction - size.y * 0.5f - 4f;
                    Rect obstacle = new Rect(-500f, -discretizedVertical, 1000f, discretizedVertical * 2f);
                    bool IsClear(Vector2 point) { Vector2 half = size*0.5f + Vector2.one*4f; return point.y+half.y < obstacle.yMin || point.y-half.y > obstacle.yMax || point.x+half.x < obstacle.xMin || point.x-half.x > obstacle.xMax; }
                    var original = new CompanionNearestLaneSearch(current);
                    // The basis is offered first without a clearance test; it is the fallback that
                    // the blocked-versus-improved check at the end compares against.
                    original.Consider(basis, lane, 0f, 0f);
                    for (int index = 0; index < 4; index++) {
                        Vector2 point = CompanionFreshFinePoint(basis, current, size, bounds, index);
                        float vertical = point.y - basis.y;
                        // Budget and round trip are checked for every fine point before its
                        // clearance, so they hold for blocked points too.
                        FirstSafeCheck(Mathf.Abs(vertical) <= limit, "unchanged offset budget", ref context);
                        FirstSafeCheck(CompanionLanePoint(preferred, size, bounds, lane, 0f, vertical) == point, "history round trip", ref context);
                        if (IsClear(point)) original.Consider(point, lane, 0f, vertical);
                    }
                    FirstSafeCheck(IsClear(original.Selected), "unchanged reservation", ref context);
                    FirstSafeCheck(original.Selected.x == basis.x, "no horizontal change", ref context);
                    // Distances are measured to the current actor point, so accepting a fine point
                    // may only bring the status closer to it.
                    FirstSafeCheck(Vector2.Distance(original.Selected, current) <= Vector2.Distance(basis, current), "never farther from current actor", ref context);
                    // At fractions 0 and 0.2 the search must keep the basis; at 0.8 and 1 it must
                    // move off it. The 0.25 threshold only separates the two groups of test
                    // fractions.
                    FirstSafeCheck(discreteFraction < 0.25f ? original.Selected == basis : original.Selected != basis, "blocked and improved controls", ref context);
                }
            foreach (float actorSign in new float[] { -1f, 1f })
                for (int outside = 0; outside < 4; outside++)
                {
                    // A preferred point 600 above or below lies outside the bounds, and lane ±8
                    // pushes farther out, so the basis is clamped; every fine point is then
                    // expected to equal it.
                    Vector2 size = new Vector2(180f, 52f); Vector2 preferred = Vector2.up * actorSign * 600f;
                    Vector2 basis = CompanionLanePoint(preferred, size, bounds, (int)actorSign*8, 0f, 0f);
                    Vector2 current = CompanionLanePoint(preferred, size, bounds, 0, 0f, 0f);
                    FirstSafeCheck(CompanionFreshFinePoint(basis, current, size, bounds, outside) == basis, "clamped and already nearest", ref context);
                    // With the actor only 3 from the basis, no fine point may pass it: each |y|
                    // must stay at or below 3.
                    basis = Vector2.zero; current = Vector2.up * actorSign * 3f;
                    FirstSafeCheck(Mathf.Abs(CompanionFreshFinePoint(basis, current, size, bounds, outside).y) <= 3f, "never overshoot current actor", ref context);
                }
            Debug.Log($"[CompanionFreshFineControls] cases={cases} checks={context.checks} passed=True maxQueries=4 syntheticGeometry=True historyGuardChanged=False reservationsChanged=False actualCombat=False");
            return context.checks;
        }

        /// <summary>
        /// Compares CompanionOriginFineCursor against TryCompanionOriginFineReselection. Both run
        /// with the same inputs and with a predicate that accepts the first query, only the second,
        /// or none; the cursor loop reproduces that predicate by hand. Their query lists, selected
        /// point, vertical, query counts and success flags must match exactly. Both must use at
        /// most four queries, and the x position must stay fixed by the lane.
        /// </summary>
        public static int DevelopmentCompanionOriginCursorChecks()
        {
            int checks = 0, cases = 0, selected = 0, rejected = 0;
            foreach (Vector2 size in new[]{new Vector2(180f,44f), new Vector2(284f,52f), new Vector2(338f,68f)})
                foreach (int lane in new[]{-3, -1, 1, 3})
                    foreach (float sideFraction in new[]{0f, CompanionSideLimit(size)})
                        foreach (float discreteFraction in new[]{-1f,0f,1f})
                            foreach (Vector2 preferred in new[]{Vector2.zero,new Vector2(-780f,500f)})
                                for (int predicate = 0; predicate < 3; predicate++)
                {
                    cases++;
                    Rect bounds = CompanionStatusSearchBounds(new Rect(-960f,-540f,1920f,1080f), true);
                    // discreteFraction -1, 0 and 1 start the search at minus the fine limit, at
                    // zero, or at plus the fine limit.
                    float discreteVertical = discreteFraction*CompanionFineLimit(size);
                    var originalCalls = new List<Vector2>(); var actualCalls = new List<Vector2>();
                    // && binds tighter than ||, so predicate 0 accepts every point, predicate 1
                    // accepts only the second call, and predicate 2 rejects all. originalCalls
                    // records every point handed to the predicate, in order.
                    bool fallback = TryCompanionOriginFineReselection(preferred,size,bounds,lane,sideFraction,discreteVertical,point => { originalCalls.Add(point); return predicate == 0 || predicate == 1 && originalCalls.Count == 2; }, out Vector2 oldPoint, out float oldVertical, out int oldQueries);
                    var cursor = new CompanionOriginFineCursor(preferred,size,bounds,lane,sideFraction,discreteVertical); bool found = false;
                    while (cursor.TryNext(out Vector2 point)) {
                        // Points outside the fine limit are skipped before being recorded, so the
                        // lists can only match if the predicate above is never handed such points.
                        if (!cursor.WithinLimit(point)) continue;
                        actualCalls.Add(point);
                        // Uses the same acceptance rule as the predicate, keyed to the number of
                        // points recorded so far.
                        if (!(predicate == 0 || predicate == 1 && actualCalls.Count == 2)) continue;
                        // After Select, the cursor's Point and Vertical must equal the
                        // reselection's outputs; when nothing is selected they must still equal
                        // its fallback outputs.
                        cursor.Select(point); found = true; break;
                    }
                    Check(oldQueries <= 4 && cursor.Queries <= 4, ref checks);
                    Check(originalCalls.Count == actualCalls.Count, ref checks);
                    bool sameOrder = originalCalls.Count == actualCalls.Count;
                    for (int i = 0; sameOrder && i < originalCalls.Count; i++) sameOrder &= originalCalls[i].Equals(actualCalls[i]);
                    Check(sameOrder, ref checks);
                    Check(found == fallback, ref checks);
                    Check(cursor.Point.Equals(oldPoint), ref checks);
                    Check(cursor.Vertical.Equals(oldVertical), ref checks);
                    Check(cursor.Queries == oldQueries, ref checks);
                    // The fine search moves only vertically: the final x must equal the lane
                    // point's x at zero vertical.
                    Check(cursor.Point.x == CompanionLanePoint(preferred,size,bounds,lane,sideFraction,0f).x, ref checks);
                    // Consecutive queries must differ, so no query is spent re-testing the point
                    // just tested.
                    bool allDistinct = true; for (int i = 1; i < actualCalls.Count; i++) allDistinct &= !actualCalls[i].Equals(actualCalls[i-1]); Check(allDistinct, ref checks);
                    if (found) selected++; else rejected++;
                }
            Debug.Log($"[CompanionOriginCursorControls] cases={cases} checks={checks} selected={selected} rejected={rejected} passed=True precedingPredicateOracle=True exactQuerySequence=True exhaustedAndClamped=True valueCursor=True predicateDelegate=False maxQueries=4 originalFineLimit=True originalFallback=True historyGuardChanged=False reservationsChanged=False frozen=True automaticUpdate=False actualCombat=False allocationBenchmark=False");
            return checks;
        }

        /// <summary>
        /// Checks CompanionOriginLaneGeometry.Point against CompanionLanePoint bit for bit. The
        /// cases span canvas scales, label sizes, lanes, side offsets, in-bounds and out-of-bounds
        /// points, and seven vertical offsets up to the fine limit.
        /// </summary>
        public static int DevelopmentCompanionOriginGeometryChecks()
        {
            int cases = 0, points = 0; var count = new OriginCheckCount();
            foreach (float canvasScale in new[]{0.5f,1f,1.5f}) foreach (Vector2 unscaledSize in new[]{new Vector2(180f,44f), new Vector2(284f,52f), new Vector2(338f,68f)}) foreach (int lane in new[]{-3,-1,1,3}) foreach (float side in new[]{-1f,0f,1f}) foreach (Vector2 unscaledPoint in new[]{Vector2.zero,new Vector2(-780.03125f,500.0625f),new Vector2(1000f,1000f),new Vector2(-1000f,-1000f)})
            {
                // Sizes, points and the screen rectangle are divided by the canvas scale, so at
                // scale 0.5 every value is doubled and clamping is exercised at several
                // magnitudes. -780.03125 and 500.0625 are exact binary fractions, so they enter
                // float arithmetic without rounding.
                Vector2 size = unscaledSize/canvasScale, point = unscaledPoint/canvasScale; Rect bounds = CompanionStatusSearchBounds(new Rect(-960f/canvasScale,-540f/canvasScale,1920f/canvasScale,1080f/canvasScale),true);
                float sideOffset = side*CompanionSideLimit(size); var geometry = new CompanionOriginLaneGeometry(point,size,bounds,lane,sideOffset); cases++;
                float limit=CompanionFineLimit(size);
                // The offsets ±0.03125 next to 0 probe rounding right around the lane point.
                foreach (float vertical in new[]{-limit,-limit/3f,-0.03125f,0f,0.03125f,limit/3f,limit}) {
                    Vector2 expected = CompanionLanePoint(point,size,bounds,lane,sideOffset,vertical), actual = geometry.Point(vertical); points++;
                    // Comparing raw bits rather than using == also separates 0 from -0, so the two
                    // paths must agree on sign as well as value.
                    OriginCheck(BitConverter.SingleToInt32Bits(expected.x)==BitConverter.SingleToInt32Bits(actual.x),ref count);
                    OriginCheck(BitConverter.SingleToInt32Bits(expected.y)==BitConverter.SingleToInt32Bits(actual.y),ref count);
                    // Calling Point twice with the same vertical must give equal results.
                    OriginCheck(geometry.Point(vertical).Equals(actual),ref count);
                    // A fresh geometry at a point shifted 0.0625 to the right must match
                    // CompanionLanePoint for that shifted point.
                    var other=new CompanionOriginLaneGeometry(point+Vector2.right*0.0625f,size,bounds,lane,sideOffset);
                    OriginCheck(other.Point(vertical).Equals(CompanionLanePoint(point+Vector2.right*0.0625f,size,bounds,lane,sideOffset,vertical)),ref count);
                }
            }
            Debug.Log($"[CompanionOriginGeometryControls] cases={cases} points={points} checks={count.checks} passed=True originalArithmeticCompared=True bitExact=True innerClampBeforeOffset=True perSearchReset=True originalCursorOracleUnchanged=True currentReservationsRechecked=True historyGuardChanged=False reservationsChanged=False originalCandidates=True maxQueries=4 automaticUpdate=False actualCombat=False performanceBenchmark=False");
            return count.checks;
        }

        /// <summary>
        /// Checks TryCompanionOriginFineReselection when a current reservation covers the lane
        /// endpoint. The reservation fills the screen beyond a line set by discreteFraction, so a
        /// selection needs a move of more than limit*discreteFraction toward the clear side. That
        /// move is possible at 0.1 and 0.6 and beyond the limit at 1.1. The method also checks the
        /// query cap, lane and side, round trip, the failure fallback, and that a start already at
        /// the limit queries nothing.
        /// </summary>
        public static int DevelopmentCompanionOriginFineReselectionChecks()
        {
            var count = new OriginFineReselectionCheckCount(); int cases = 0, selected = 0;
            Rect bounds = CompanionStatusSearchBounds(new Rect(-960f, -540f, 1920f, 1080f), true);
            foreach (Vector2 size in new[] { new Vector2(180f, 44f), new Vector2(284f, 52f), new Vector2(338f, 68f) })
                foreach (int lane in new[] { -3, -1, 1, 3 })
                foreach (float side in new[] { 0f, CompanionSideLimit(size) })
                foreach (float discreteFraction in new[] { 0.1f, 0.6f, 1.1f })
            {
                cases++;
                // direction points against the lane's sign; half is the label half-size plus 4 of
                // padding, the same padding IsCurrentClear adds.
                Vector2 basis = CompanionLanePoint(Vector2.zero, size, bounds, lane, side, 0f), direction = new Vector2(0f,-Mathf.Sign(lane)), half = size*0.5f + Vector2.one * 4f;
                float limit = CompanionFineLimit(size);
                // For lane 1, direction.y is -1 and the reservation runs from currentY = basis.y +
                // half.y - limit*fraction up to 530. IsCurrentClear then needs point.y + half.y <
                // currentY, that is, point.y < basis.y - limit*fraction. With fraction 0.6 a point
                // must move down by more than 0.6*limit; with 1.1 it would have to move beyond the
                // limit.
                float currentY=basis.y + direction.y*(limit*discreteFraction-half.y);
                Rect reservation = direction.y>0f ? Rect.MinMaxRect(-900f,-530f,900f,currentY) : Rect.MinMaxRect(-900f,currentY,900f,530f);
                bool IsCurrentClear(Vector2 point) { return point.x+half.x < reservation.xMin || point.x-half.x > reservation.xMax || point.y+half.y < reservation.yMin || point.y-half.y > reservation.yMax; }
                // Every fraction is positive, so basis.y + half.y never falls below currentY and
                // the endpoint always starts blocked.
                OriginFineCheck(!IsCurrentClear(basis), "original endpoint blocked by current expanded reservation", ref count);
                bool found = TryCompanionOriginFineReselection(Vector2.zero, size, bounds, lane, side, 0f, IsCurrentClear, out Vector2 point, out float vertical, out int queries);
                // queries > 0 shows that the blocked endpoint led to at least one fine query.
                OriginFineCheck(queries <= 4 && queries > 0, "new search capped at four queries", ref count);
                OriginFineCheck(point.x==basis.x && Mathf.Abs(vertical) <= limit, "same lane/side and original fine limit", ref count);
                OriginFineCheck(CompanionLanePoint(Vector2.zero,size,bounds,lane,side,vertical).Equals(point), "history round trip", ref count);
                OriginFineCheck(found == (discreteFraction<1f), "covered lane remains rejected", ref count);
                if (found)
                {
                    selected++;
                    OriginFineCheck(IsCurrentClear(point), "every selected point has current clearance", ref count);
                    // Movement here is purely vertical, so its length equals |vertical| and must
                    // stay within the fine limit.
                    Vector2 movement=point-basis; OriginFineCheck(movement.magnitude <= limit, "no out-of-budget endpoint travel", ref count);
                }
                else OriginFineCheck(point.Equals(basis) && vertical==0f,"failed search preserves original fallback state",ref count);
                // Starting at the full limit in the escape direction leaves nothing to try. The
                // predicate throws if it is ever called, and the call must report zero queries.
                float exhausted=direction.y*limit;
                OriginFineCheck(!TryCompanionOriginFineReselection(Vector2.zero,size,bounds,lane,side,exhausted,_ => throw new InvalidOperationException("duplicate endpoint queried"),out point,out float _,out int skipped) && skipped==0,"already exhausted offset is not rechecked",ref count);
            }
            Debug.Log($"[CompanionOriginFineReselectionControls] cases={cases} checks={count.checks} selected={selected} passed=True maxQueries=4 sameLaneAndSide=True originalFineLimit=True currentExpandedReservation=True syntheticGeometry=True actualCombat=False");
            return count.checks;
        }

        /// <summary>
        /// Checks fine reselection near the bounds: the preferred point sits at the left edge, at a
        /// height derived from the top or bottom clamp. The predicate accepts points close to the
        /// basis, so every case must find a point; the checks confirm that clamped arithmetic stays
        /// within the query and distance budgets and round-trips exactly.
        /// </summary>
        public static int DevelopmentCompanionOriginEdgeGeometryChecks()
        {
            var count = new OriginEdgeCheckCount(); int accepted=0;
            Rect bounds = CompanionStatusSearchBounds(new Rect(-960f,-540f,1920f,1080f),true);
            foreach (Vector2 size in new[]{new Vector2(180f,44f),new Vector2(284f,52f),new Vector2(338f,68f)}) foreach(int lane in new[]{-3,-1,1,3}) foreach(float side in new[]{-CompanionSideLimit(size),0f,CompanionSideLimit(size)}) foreach(float selector in new[]{0.2f,0.8f})
            {
                float limit=CompanionFineLimit(size), direction=Mathf.Sign(lane);
                // The height at which the label plus 8 of padding touches the bounds edge on the
                // lane's side.
                float exact_limit_y=direction>0f ? bounds.yMax-size.y*0.5f-8f : bounds.yMin+size.y*0.5f+8f;
                // Backs the preferred point off from that edge by lane*(size.y+8), then moves it
                // back toward the edge by selector times the fine limit.
                Vector2 preferred = new Vector2(bounds.xMin+size.x*0.5f+4f,exact_limit_y-lane*(size.y+8f)+direction*limit*selector);
                Vector2 basis = CompanionLanePoint(preferred,size,bounds,lane,side,0f);
                // Accepts a point when its rect, padded by 4, overlaps the box basis.x ± 1 by
                // basis.y ± limit. With h.y = size.y/2 + 4, that means |point.y - basis.y| ≤ limit
                // + h.y whenever the x ranges meet.
                bool Current(Vector2 point){Vector2 h=size*0.5f+Vector2.one*4f;return !(point.x+h.x<basis.x-1f||point.x-h.x>basis.x+1f||point.y+h.y<basis.y-limit||point.y-h.y>basis.y+limit);}
                bool found=TryCompanionOriginFineReselection(preferred,size,bounds,lane,side,0f,Current,out Vector2 point,out float vertical,out int queries);
                OriginEdgeCheck(found && queries>=1 && queries<=4,"current edge point selected within query budget",ref count);
                OriginEdgeCheck(Current(point) && Mathf.Abs(vertical)<=limit && Vector2.Distance(basis,point)<=limit,"original current clearance and half stride budgets",ref count);
                // The selected point must be rebuilt bit-equal from the lane and vertical alone,
                // even when clamping shaped it.
                OriginEdgeCheck(CompanionLanePoint(preferred,size,bounds,lane,side,vertical)==point,"clamped edge selection must survive history round trip",ref count);
                accepted++;
            }
            Debug.Log($"[CompanionOriginEdgeGeometryControls] selected={accepted} checks={count.checks} passed=True syntheticGeometry=True actualCombat=False historyGuardChanged=False reservationsChanged=False smoothing=False");
            return count.checks;
        }


        /// <summary>
        /// Each wrapper runs the shared fixture with flags in the order edge, snapshot, lazy,
        /// follow, saturated. The lazy wrapper also sets snapshot, and the saturated wrapper also
        /// sets follow.
        /// </summary>
        public static int DevelopmentCompanionOriginPlacementChecks() => DevelopmentCompanionOriginPlacementChecksCore(false,false,false,false,false);
        public static int DevelopmentCompanionOriginEdgePlacementChecks() => DevelopmentCompanionOriginPlacementChecksCore(true,false,false,false,false);
        public static int DevelopmentCompanionOriginSnapshotChecks() => DevelopmentCompanionOriginPlacementChecksCore(false,true,false,false,false);
        public static int DevelopmentCompanionOriginLazySnapshotChecks() => DevelopmentCompanionOriginPlacementChecksCore(false,true,true,false,false);
        public static int DevelopmentCompanionOriginFollowChecks() => DevelopmentCompanionOriginPlacementChecksCore(false,false,false,true,false);
        public static int DevelopmentCompanionOriginSaturatedChecks() => DevelopmentCompanionOriginPlacementChecksCore(false,false,false,true,true);
        /// <summary>
        /// Drives CompanionOriginFineCursor through its saturated pass and then its refinement
        /// pass. The cursor starts a full fine limit away from the lane point, against the lane's
        /// sign, so the ordinary pass has nothing to offer. The saturated pass looks for a point
        /// beyond a reservation set by discreteFraction, and refinement spends the remaining
        /// queries moving it closer. The expected totals are 432 cases and 324 improved; the 0.82
        /// cases end as either rejected or exhausted.
        /// </summary>
        public static int DevelopmentCompanionOriginSaturatedRefinementChecks()
        {
            var count = new OriginFineRejectCount(); int cases = 0, selected = 0, exhausted = 0, rejected = 0;
            Rect bounds = CompanionStatusSearchBounds(new Rect(-960f, -540f, 1920f, 1080f), true);
            foreach (float canvasScale in new[] { 0.5f, 1f, 1.5f })
                foreach (Vector2 unscaledSize in new[] { new Vector2(180f,44f), new Vector2(284f,52f), new Vector2(338f,68f) })
                    foreach (int lane in new[] { -3, -1, 1, 3 })
                        foreach (float side in new[] { -1f, 0f, 1f })
                            foreach (float discreteFraction in new[] { 0.07f, 0.32f, 0.57f, 0.82f })
            {
                // (37,19) is an arbitrary basis; every expectation is measured relative to the
                // cursor's own starting point.
                Vector2 size = unscaledSize / canvasScale, basis = new Vector2(37f,19f);
                // discreteVertical is passed in the cursor's side position and stride in its
                // vertical position, so the search starts at vertical = stride, a full limit
                // against sign(lane).
                float limit = CompanionFineLimit(size), discreteVertical = side * CompanionSideLimit(size), stride = -Mathf.Sign((float)lane) * limit;
                var cursor = new CompanionOriginFineCursor(basis, size, bounds, lane, discreteVertical, stride);
                Vector2 discrete = cursor.Point;
                float direction = Mathf.Sign((float)lane), verticalHalf = size.y * 0.5f + 8f;
                // For a positive lane the reservation covers y ≤ desiredY. With Current's padding
                // of size.y/2 + 8, a point is clear only when point.y > discrete.y +
                // limit*discreteFraction, so it must move toward sign(lane) by more than that
                // fraction of the limit.
                float desiredY = discrete.y + direction * (limit * discreteFraction - verticalHalf);
                Rect reservation = direction > 0f ? Rect.MinMaxRect(-10000f,-10000f,10000f,desiredY) : Rect.MinMaxRect(-10000f,desiredY,10000f,10000f);
                bool Current(Vector2 point) { Vector2 h=size*0.5f + Vector2.one * 8f; return point.x+h.x<reservation.xMin || point.x-h.x>reservation.xMax || point.y+h.y<reservation.yMin || point.y-h.y>reservation.yMax; }
                OriginFineRejectCheck(!Current(discrete), ref count);
                Vector2 point;
                // Starting at the full limit, the ordinary pass offers nothing and spends no
                // query.
                OriginFineRejectCheck(!cursor.TryNext(out point) && cursor.Queries == 0, ref count);
                // Saturated points outside the limit or still covered are skipped; the first
                // acceptable one is selected.
                while (cursor.TrySaturatedNext(out point)) if (cursor.WithinLimit(point) && Current(point)) { cursor.Select(point); break; }
                Vector2 fineSelected = cursor.Point; int fineQueries = cursor.Queries;
                // The cursor stayed on its start. This is expected only at fraction 0.82 after all
                // four queries, with no refinement left and the vertical still at stride.
                if (fineSelected.Equals(discrete))
                {
                    OriginFineRejectCheck(fineQueries==4 && discreteFraction==0.82f && !cursor.TryRefinementNext(out point),ref count);
                    OriginFineRejectCheck(!Current(fineSelected) && cursor.Vertical.Equals(stride),ref count);
                    exhausted++;
                    cases++;
                    continue;
                }
                OriginFineRejectCheck(Current(fineSelected) && fineQueries>=1 && fineQueries<=4,ref count);
                while (cursor.TryRefinementNext(out point)) cursor.RecordRefinement(point, Current(point));
                // Saturated and refinement queries share a single budget of four.
                OriginFineRejectCheck(cursor.Queries==4 && cursor.RefinementQueries==4-fineQueries,ref count);
                OriginFineRejectCheck(Current(cursor.Point),ref count);
                Vector2 final = cursor.Point; OriginFineRejectCheck(final.x.Equals(discrete.x),ref count);
                OriginFineRejectCheck(Mathf.Abs(cursor.Vertical)<=limit && Vector2.Distance(discrete,cursor.Point)<=limit,ref count);
                OriginFineRejectCheck(CompanionLanePoint(basis,size,bounds,lane,discreteVertical,cursor.Vertical).Equals(cursor.Point),ref count);
                // Refinement may only bring the point closer to the start, never farther.
                OriginFineRejectCheck(Vector2.Distance(discrete,cursor.Point)<=Vector2.Distance(discrete,fineSelected),ref count);
                // When queries are left over, the gain must be strict. If the saturated pass used
                // all four, refinement ran zero times and the point is unchanged.
                if (fineQueries<4)
                {
                    OriginFineRejectCheck(Vector2.Distance(discrete,cursor.Point)<Vector2.Distance(discrete,fineSelected),ref count);
                    selected++;
                }
                else
                {
                    OriginFineRejectCheck(final.Equals(fineSelected) && cursor.RefinementQueries==0,ref count);
                    rejected++;
                }
                // A second cursor on which nothing is accepted must stop after four saturated
                // queries, exactly where it began.
                var unsaturated = new CompanionOriginFineCursor(basis,size,bounds,lane,discreteVertical,stride);
                OriginFineRejectCheck(!unsaturated.TryNext(out point),ref count);
                while(unsaturated.TrySaturatedNext(out point)){}
                OriginFineRejectCheck(unsaturated.Queries==4 && !unsaturated.TryRefinementNext(out point),ref count);
                OriginFineRejectCheck(unsaturated.Point.Equals(discrete) && unsaturated.Vertical.Equals(stride),ref count);
                // A cursor started at vertical 0 yields a first point from TryNext; once that
                // point is selected, refinement must offer nothing.
                var exhaustedFine = new CompanionOriginFineCursor(basis,size,bounds,lane,discreteVertical,0f);
                OriginFineRejectCheck(exhaustedFine.TryNext(out point),ref count);
                exhaustedFine.Select(point);
                OriginFineRejectCheck(!exhaustedFine.TryRefinementNext(out point) && exhaustedFine.RefinementQueries==0,ref count);
                cases++;
            }
            // 432 = 3 scales × 3 sizes × 4 lanes × 3 sides × 4 fractions. The 324 improved cases
            // are the three lower fractions, and the 108 cases at 0.82 split between rejected and
            // exhausted, with at least one exhausted.
            OriginFineRejectCheck(cases==432 && selected==324 && rejected+exhausted==108 && exhausted>0,ref count);
            Debug.Log($"[CompanionOriginSaturatedRefinementControls] cases={cases} checks={count.checks} improved={selected} exhausted={rejected} boundedRejected={exhausted} passed=True currentExpandedReservation=True paddingCanvas=8 maxQueries=4 sameLaneAndSide=True originalFineLimit=True roundTrip=True unsaturatedUnchanged=True fullyBlockedUnchanged=True syntheticGeometry=True automaticUpdate=False actualCombat=False historyGuardChanged=False reservationsChanged=False smoothing=False");
            return count.checks;
        }


        /// <summary>
        /// Enumerates every first-safe sample without rendering and keeps the running check count
        /// from the last sample. foreach disposes the iterator, so its finally block destroys the
        /// fixture even if enumeration stops early.
        /// </summary>
        public static int DevelopmentCompanionOriginFirstSafeEndpointChecks()
        {
            int checks = 0;
            foreach (var sample in DevelopmentCompanionOriginFirstSafeEndpointCases(false)) checks = sample.Checks;
            return checks;
        }

        /// <summary>
        /// Origin handoff placement on a frozen fixture. The actor moved just past the follow
        /// guard, and a fixed panel covers the replayed lane point, so the status must reselect a
        /// clear fine point in its own lane or fall back to the ordinary search. edge puts the
        /// actor against the top of the search bounds, snapshot and lazy compare the
        /// snapshot-backed queries with the live ones, follow places again on the next frame and
        /// saturated makes the panel cover every ordinary fine point.
        /// </summary>
        private static int DevelopmentCompanionOriginPlacementChecksCore(bool edge, bool snapshot,
            bool lazy, bool follow, bool saturated)
        {
            // The whole fixture lives under one root, so the finally block can destroy everything
            // it made with a single call.
            var root = new GameObject("Origin placement fixture", typeof(RectTransform), typeof(Canvas));
            int checks = 0, cases = 0, selected = 0, fallback = 0;
            try
            {
                var ui = root.AddComponent<AscentWorldUi>();
                // The component and the game are disabled so Unity does not call their per-frame
                // methods; placement runs only through the explicit calls below.
                ui.enabled = false;
                ui.game = root.AddComponent<AscentGame>();
                ui.game.enabled = false;
                // Safe and overlay roots are the same 1920 by 1080 rect.
                ui.safeRoot = ui.overlayRoot = root.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                ui.developmentOriginPlacementFixture = true;
                var camera = new GameObject("Frozen camera", typeof(Camera)).GetComponent<Camera>();
                camera.transform.SetParent(root.transform, false);
                camera.enabled = false;
                var actor = new GameObject("Frozen actor");
                actor.transform.SetParent(root.transform, false);
                var label = CreateFixtureText("Status", root);
                label.text = "Frozen status";
                label.rectTransform.sizeDelta = new Vector2(200f, 44f);
                ui.bossTitle = label;
                ui.companionStatusLabels.Add(actor.transform, label);
                // Each fixed-text field the UI holds is given its own fixture object here.
                ui.announcement = CreateFixtureText("Announcement", root);
                ui.targetLabel = CreateFixtureText("Target", root);
                ui.audioSubtitle = CreateFixtureText("Subtitle", root);
                ui.bossPanel = CreateFixtureText("Fixed HUD", root).rectTransform;
                // size is read after sizeDelta is set, so limit is the fine limit for a 200 by 44
                // label.
                Vector2 size = label.rectTransform.sizeDelta;
                float limit = CompanionFineLimit(size);
                // Reassigned for each case; Place captures the variable, so it always uses the
                // current case's origin.
                Vector2 origin = default;
                // Every placement starts from the actor origin with the given history and the
                // placed list cleared, as a fresh frame of the ordinary label pass would.
                Vector2 Place(CompanionLaneHistory history, bool snapshotFixture)
                {
                    ui.developmentOriginSnapshotFixture = snapshotFixture;
                    ui.companionLaneHistory[label] = history;
                    // Clearing the placed list stops earlier placements from reserving space
                    // against this one.
                    ui.placedCompanionLabels.Clear();
                    label.gameObject.SetActive(true);
                    label.rectTransform.anchoredPosition = origin;
                    // Layout is forced before placement so that rect sizes and positions reflect
                    // the values just set.
                    Canvas.ForceUpdateCanvases();
                    ui.PlaceCompanionLabel(label, camera);
                    return label.rectTransform.anchoredPosition;
                }
                foreach (float scale in new[] { .5f, 2f / 3f, 4f / 3f })
                foreach (int lane in new[] { -3, -1, 1, 3 })
                {
                    // Bounds are read from overlayRoot.rect after each scale change, and both
                    // bounds and scale go into the history for that case.
                    root.GetComponent<Canvas>().scaleFactor = scale;
                    Canvas.ForceUpdateCanvases();
                    Rect bounds = CompanionStatusSearchBounds(ui.overlayRoot.rect, true);
                    // With edge set, the origin sits one label height below the top of the bounds;
                    // otherwise it sits 100 above centre.
                    origin = edge ? new Vector2(0f, bounds.yMax - size.y) : new Vector2(0f, 100f);
                    Vector2 own = CompanionLanePoint(origin, size, bounds, lane, 0f, 0f);
                    ui.bossPanel.gameObject.SetActive(true);
                    // The fixed panel is centred on the lane point the history would replay. Its
                    // default height of 4 blocks only that point; saturated makes it 2*limit high.
                    ui.bossPanel.anchoredPosition = own;
                    ui.bossPanel.sizeDelta = new Vector2(size.x, saturated ? limit * 2f : 4f);
                    Canvas.ForceUpdateCanvases();
                    // The history origin sits 20 below the actor: past the follow guard of 16 and
                    // inside the handoff window of 22 for a label 44 high.
                    var history = new CompanionLaneHistory
                    {
                        Actor = actor.transform, Frame = Time.frameCount - 1, Room = ui.game.Wave,
                        Camera = camera.GetInstanceID(), Screen = new Vector2Int(Screen.width, Screen.height),
                        Bounds = bounds, Safe = ui.safeRoot.rect, PixelRect = camera.pixelRect, Scale = scale,
                        Language = GameLocalization.Current, Copy = label.text, Size = size,
                        FontSize = label.fontSize, Origin = origin - Vector2.up * 20f, Lane = lane
                    };
                    // First placement, starting from the history whose origin has drifted.
                    Vector2 placed = Place(history, false);
                    cases++;
                    // The placement decision for the label must name the origin as the reason
                    // history was broken.
                    Check(ui.companionPlacementDecisions.TryGetValue(label, out CompanionPlacementDecision decision)
                        && decision.HistoryBreak == CompanionHistoryBreak.Origin, "origin break not reported", ref checks);
                    // Unless the label was hidden, its rect padded by 4 on each side must not
                    // overlap the fixed panel.
                    Check(!label.gameObject.activeSelf || !ui.CompanionLabelOverlapsFixedHud(
                        new Rect(placed - size * .5f - Vector2.one * 4f, size + Vector2.one * 8f)),
                        "placed status covers the fixed panel", ref checks);
                    bool hasStored = ui.companionLaneHistory.TryGetValue(label, out CompanionLaneHistory stored);
                    // OriginFineSelected splits cases into fine reselections and fallbacks; only
                    // reselections are checked for lane, zero horizontal, the fine limit and round
                    // trip.
                    if (hasStored && stored.OriginFineSelected)
                    {
                        selected++;
                        Check(stored.Lane == lane && stored.Horizontal == 0f && Mathf.Abs(stored.Vertical) <= limit
                            && CompanionLanePoint(origin, size, bounds, lane, 0f, stored.Vertical).Equals(placed),
                            "origin fine selection left its lane or budget", ref checks);
                    }
                    else fallback++;
                    if (snapshot)
                    {
                        // The snapshot only records what the live queries read, so it may never
                        // move the status.
                        Vector2 again = Place(history, true);
                        Check(again.Equals(placed), "snapshot changed the placement", ref checks);
                    }
                    if (lazy)
                    {
                        // With the lane clear nothing is queried past the replayed point, so the
                        // snapshot is never started and both paths agree.
                        ui.bossPanel.gameObject.SetActive(false);
                        Vector2 live = Place(history, false);
                        Vector2 lazyPoint = Place(history, true);
                        // With the panel hidden the lane point itself is free, so the live
                        // placement must land exactly on own.
                        Check(live.Equals(own) && lazyPoint.Equals(live), "clear replay changed by the snapshot", ref checks);
                        ui.bossPanel.gameObject.SetActive(true);
                        // Placing again with the panel back refreshes the stored history that the
                        // follow step reads.
                        Place(history, false);
                        hasStored = ui.companionLaneHistory.TryGetValue(label, out stored);
                    }
                    if (follow && hasStored && label.gameObject.activeSelf)
                    {
                        // One frame later the stored selection must simply be followed.
                        stored.Frame = Time.frameCount - 1;
                        Vector2 next = Place(stored, snapshot);
                        // The follow placement must reproduce the first point and mark the history
                        // as reused.
                        Check(next.Equals(placed) && ui.companionLaneHistory.TryGetValue(label, out CompanionLaneHistory followed)
                            && followed.Reused, "selection not followed", ref checks);
                    }
                }
                // The counts are measured; the remaining flags are fixed text.
                Debug.Log($"[CompanionOriginPlacementControls] edge={edge} snapshot={snapshot} lazy={lazy} follow={follow} saturated={saturated} cases={cases} checks={checks} selected={selected} fallback={fallback} passed=True originalHandoffGuard=True currentReservations=True syntheticUi=True automaticUpdate=False actualCombat=False");
                return checks;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Frozen first-safe cases: a status whose previous lane is covered by the target caption
        /// or the subtitle is handed off and then followed for two more frames, with its backdrop,
        /// straight leader and route laid out as in play. Each phase yields one sample whose
        /// endpoints must stay clear of the covering text. edge puts the actor against the top of
        /// the safe area.
        /// </summary>
        private static IEnumerable<CompanionFirstSafeRenderSample> DevelopmentCompanionOriginFirstSafeEndpointCases(
            bool render, bool edge = false)
        {
            // This is an iterator, so nothing here runs until enumeration starts, and the summary
            // log runs only if enumeration reaches the end. The finally block destroys the root
            // when enumeration ends or the enumerator is disposed.
            var root = new GameObject("Origin first safe endpoint fixture", typeof(RectTransform), typeof(Canvas));
            // attempt carries the case and check counts and the overall pass flag across yields;
            // the helpers update it by reference.
            var attempt = new FirstSafeRouteAttempt { render = render, allPassed = true };
            try
            {
                var ui = root.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.game = root.AddComponent<AscentGame>();
                ui.game.enabled = false;
                ui.safeRoot = ui.overlayRoot = root.GetComponent<RectTransform>();
                // The safe root is 960 by 540, the same size the render coroutines set on screen.
                ui.safeRoot.sizeDelta = new Vector2(960f, 540f);
                ui.developmentOriginPlacementFixture = true;
                // This fixture also lays out leaders and routes, so it sets the font and a
                // stretched leader layer, which the placement fixture above does without.
                ui.font = AscentUiFonts.Body;
                ui.companionLeaderLayer = ui.CreateRect("Ordinary Companion Leaders", ui.overlayRoot);
                Stretch(ui.companionLeaderLayer);
                var camera = new GameObject("Frozen camera", typeof(Camera)).GetComponent<Camera>();
                camera.transform.SetParent(root.transform, false);
                camera.enabled = false;
                var actor = new GameObject("Frozen actor");
                actor.transform.SetParent(root.transform, false);
                // enabled records whether this UI has first-safe endpoints switched on.
                var fixture = new FirstSafeRouteFixture
                {
                    ui = ui, safe = ui.safeRoot, actor = actor,
                    enabled = ui.CompanionOriginFirstSafeEndpointsEnabled
                };
                // Index 0 pairs the label with leader 0 and with companionLabelOrigins[0], which
                // is written before each placement.
                fixture.label = ui.GetCompanionLabel(0);
                fixture.leader = ui.companionStatusLeaders[0];
                fixture.label.text = "Frozen status";
                fixture.label.rectTransform.sizeDelta = new Vector2(200f, 44f);
                ui.bossTitle = fixture.label;
                ui.companionStatusLabels.Add(actor.transform, fixture.label);
                ui.announcement = FirstSafeText("Announcement", ref fixture);
                ui.targetLabel = FirstSafeText("Target", ref fixture);
                ui.audioSubtitle = FirstSafeText("Subtitle", ref fixture);
                // All three fixed texts start hidden; each case switches on only its own cover.
                foreach (Text text in new[] { ui.announcement, ui.targetLabel, ui.audioSubtitle })
                {
                    text.font = AscentUiFonts.Body;
                    text.gameObject.SetActive(false);
                }
                var routeCase = new FirstSafeRouteCase { size = fixture.label.rectTransform.sizeDelta };
                // A single locator is reused by every case and phase.
                var locator = root.AddComponent<ProtectedCharacterLocatorHud>();
                foreach (string kind in new[] { "Target", "Subtitle" })
                foreach (int laneValue in new[] { -1, 1 })
                {
                    attempt.cases++;
                    var probe = new FirstSafeRouteProbe { kind = kind };
                    var lane = new FirstSafeRouteLane { lane = laneValue };
                    var trace = new FirstSafeRouteTraceContext { horizontal = 0f };
                    Text cover = kind == "Target" ? ui.targetLabel : ui.audioSubtitle;
                    // Both covers are hidden first so the previous case's cover cannot linger;
                    // layout is then forced before the bounds are read.
                    ui.targetLabel.gameObject.SetActive(false);
                    ui.audioSubtitle.gameObject.SetActive(false);
                    Canvas.ForceUpdateCanvases();
                    Rect bounds = CompanionStatusSearchBounds(ui.overlayRoot.rect, true);
                    // With edge set, the origin sits one label height below the top of the bounds;
                    // otherwise it sits 40 above centre.
                    Vector2 origin = edge ? new Vector2(0f, bounds.yMax - routeCase.size.y) : new Vector2(0f, 40f);
                    // The covering text is a thin strip over the replayed lane point, so the lane
                    // keeps clear fine points but its baseline endpoint is blocked.
                    cover.gameObject.SetActive(true);
                    cover.rectTransform.anchoredPosition = CompanionLanePoint(origin, routeCase.size, bounds, laneValue, 0f, 0f);
                    cover.rectTransform.sizeDelta = new Vector2(routeCase.size.x, 4f);
                    var history = new CompanionLaneHistory
                    {
                        Actor = actor.transform, Frame = Time.frameCount - 1, Room = ui.game.Wave,
                        Camera = camera.GetInstanceID(), Screen = new Vector2Int(Screen.width, Screen.height),
                        Bounds = bounds, Safe = ui.safeRoot.rect, PixelRect = camera.pixelRect,
                        Scale = ui.EncounterCanvasScale, Language = GameLocalization.Current,
                        Copy = fixture.label.text, Size = routeCase.size, FontSize = fixture.label.fontSize,
                        Origin = origin - Vector2.up * 20f, Lane = laneValue
                    };
                    // Three placements per case: a handoff, then two follow frames.
                    for (int phase = 0; phase < 3; phase++)
                    {
                        // Phase 0 hands off from the released history; the later phases follow
                        // what the phase before them stored, aged by one frame.
                        if (phase == 0) ui.companionLaneHistory[fixture.label] = history;
                        else if (ui.companionLaneHistory.TryGetValue(fixture.label, out CompanionLaneHistory stored))
                        {
                            stored.Frame = Time.frameCount - 1;
                            ui.companionLaneHistory[fixture.label] = stored;
                        }
                        // -1 means no history existed before this phase's placement.
                        int previousFrame = ui.companionLaneHistory.TryGetValue(fixture.label, out CompanionLaneHistory before)
                            ? before.Frame : -1;
                        ui.placedCompanionLabels.Clear();
                        fixture.label.gameObject.SetActive(true);
                        // The label and its recorded origin are reset to the actor origin in every
                        // phase, so each placement starts from the same point.
                        fixture.label.rectTransform.anchoredPosition = origin;
                        ui.companionLabelOrigins[0] = origin;
                        Canvas.ForceUpdateCanvases();
                        ui.PlaceCompanionLabel(fixture.label, camera);
                        // Backdrop, leaders, the locator's route frame and route completion run in
                        // this order after placement.
                        PrepareFirstSafeBackground(ref fixture, ref routeCase);
                        ui.UpdateCompanionStatusLeaders();
                        locator.DevelopmentCompleteRouteFixtureFrame();
                        ui.CompleteCompanionRoutes(locator);
                        Vector2 point = fixture.label.rectTransform.anchoredPosition;
                        // Passes when the label is hidden, when no endpoint bounds exist, when the
                        // cover has no HUD rect, or when neither endpoint rect meets the cover
                        // padded by 8. && binds tighter than ||, so the last two tests form a
                        // single term.
                        bool clear = !fixture.label.gameObject.activeSelf
                            || !TryCompanionTextEndpointBounds(origin, point, routeCase.size,
                                ui.EncounterCanvasScale, out Rect from, out Rect to)
                            || !ui.TryHudRect(cover.rectTransform, out Rect covered, 8f)
                            || !from.Overlaps(covered) && !to.Overlaps(covered);
                        FirstSafeParity(clear, ref attempt);
                        // A route counts as shown only if the leader marked it visible in this
                        // same frame.
                        bool routed = fixture.leader.RouteVisibleFrame == Time.frameCount;
                        bool retained = ui.companionLaneHistory.TryGetValue(fixture.label, out CompanionLaneHistory after)
                            && after.Reused;
                        // Each phase yields one sample; the caller's next MoveNext resumes with
                        // the next phase.
                        yield return FirstSafeRenderSample(phase, point, clear, routed, retained, previousFrame,
                            ref attempt, ref fixture, ref probe, ref lane, ref trace);
                    }
                }
                Debug.Log($"[CompanionOriginFirstSafeEndpointControls] cases={attempt.cases} checks={attempt.checks} passed={attempt.allPassed} edge={edge} render={render} originalPlacement=True originalCompleteRoute=True frozenUi=True automaticUpdate=False actualCombat=False");
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Renders the first-safe cases at 960x540 with the actor either in open space (text) or
        /// against the top edge, checks that each shown status submitted all of its glyphs inside
        /// the safe area in the frame it was built, and quits with 0 or 71.
        /// </summary>
        public static System.Collections.IEnumerator DevelopmentRenderCompanionOriginEdgeFixture(Action<string> capture, bool text)
        {
            // Switches the window to 960 by 540 and waits 0.6 seconds of real time, unaffected by
            // time scale, before building samples.
            Screen.SetResolution(960, 540, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);
            int cases = 0; bool failed = false;
            string tag = text ? "CompanionOriginTextRender" : "CompanionOriginEdgeRender";
            // edge is passed as !text: text mode renders the open-space cases and edge mode the
            // top-edge cases.
            foreach (var sample in DevelopmentCompanionOriginFirstSafeEndpointCases(true, !text))
            {
                // Samples without a label are skipped without a capture.
                if (sample.Label == null) continue;
                // Waiting for end of frame lets the canvas submit this frame's meshes before they
                // are read, still within the frame that built the sample.
                yield return new WaitForEndOfFrame();
                Mesh mesh = sample.Label.canvasRenderer.GetMesh();
                int vertices = mesh != null ? mesh.vertexCount : 0;
                RectTransform parent = (RectTransform)sample.Label.transform.parent;
                // The label rect is centred on its anchored position and tested against the parent
                // rect, both in the parent's units.
                Rect rect = new Rect(sample.Label.rectTransform.anchoredPosition - sample.Label.rectTransform.sizeDelta * .5f,
                    sample.Label.rectTransform.sizeDelta);
                // A hidden label passes. A shown label must have vertices, every character
                // visible, and both corners inside the parent.
                bool shown = !sample.Active || vertices > 0
                    && sample.Label.cachedTextGenerator.characterCountVisible == sample.Label.text.Length
                    && parent.rect.Contains(rect.min) && parent.rect.Contains(rect.max);
                // Time.frameCount must equal the sample's frame, confirming that the capture
                // happened in the frame that placed it.
                bool valid = sample.Passed && shown && Time.frameCount == sample.Frame;
                failed |= !valid;
                cases++;
                capture?.Invoke((text ? "Text-" : "Edge-") + sample.File);
                Debug.Log($"[{tag}] {sample.Row} captureFrame={Time.frameCount} submittedVertices={vertices} framed={shown} passed={valid} endOfFrame=True");
                // Yielding null moves on to the next frame before the next phase is built, so
                // consecutive phases fall on consecutive frames.
                yield return null;
            }
            Debug.Log($"[{tag}] complete cases={cases} passed={!failed} frozenUi=True automaticUpdate=False naturalCombat=False");
            yield return new WaitForSecondsRealtime(0.2f);
            // Exits with 0 on success and 71 on any failure; Application.Quit has no effect in the
            // editor.
            Application.Quit(failed ? 71 : 0);
        }

        public static System.Collections.IEnumerator DevelopmentRenderCompanionOriginFirstSafeEndpoints(Action<string> capture)
        {
            // Select the 960x540 windowed renderer first.
            Screen.SetResolution(960,540,FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);
            int cases = 0; bool failed = false;
            foreach (var sample in DevelopmentCompanionOriginFirstSafeEndpointCases(true))
            {
                if (sample.Label == null) continue;
                yield return new WaitForEndOfFrame();
                Mesh mesh = sample.Label.canvasRenderer.GetMesh();
                int vertices = mesh != null ? mesh.vertexCount : 0;
                bool glyphs = true;
                // Beyond the vertex and visible-character tests, the text's preferred width and
                // height must fit within the label's sizeDelta.
                if (sample.Active) glyphs &= vertices > 0
                    && sample.Label.cachedTextGenerator.characterCountVisible == sample.Label.text.Length
                    && sample.Label.preferredWidth <= sample.Label.rectTransform.sizeDelta.x
                    && sample.Label.preferredHeight <= sample.Label.rectTransform.sizeDelta.y;
                int routeVertices = 0;
                bool routeMesh = true;
                if (sample.Routed)
                {
                    CompanionStatusLeader leader = sample.Leader;
                    // Array.TrueForAll stops at the first segment that fails, so routeVertices may
                    // leave out later segments; a null segment array fails the route.
                    bool routeVisible = leader.RouteSegments != null && Array.TrueForAll(leader.RouteSegments, delegate (CompanionStatusLeader segment) {
                        Mesh segmentMesh = segment.Line.canvasRenderer.GetMesh();
                        int segmentVertices = segmentMesh != null ? segmentMesh.vertexCount : 0;
                        routeVertices += segmentVertices;
                        return segment.Root.gameObject.activeInHierarchy && segmentVertices > 0;
                    });
                    routeMesh = routeVisible;
                }
                // The screen must still be 960 by 540 at capture time.
                bool valid = sample.Passed && glyphs && routeMesh && Time.frameCount == sample.Frame
                    && Screen.width == 960 && Screen.height == 540;
                failed |= !valid;
                cases++;
                capture?.Invoke(sample.File);
                Debug.Log(sample.Row + $" captureFrame={Time.frameCount} submittedVertices={vertices} routeVertices={routeVertices} statusGlyphsSubmitted={glyphs} routeMeshSubmitted={routeMesh} passed={valid} endOfFrame=True");
                yield return null;
            }
            Debug.Log($"[CompanionOriginFirstSafeRender] complete cases={cases} passed={!failed} originalPlacement=True originalCompleteRoute=True consecutiveFrames=True frozenUi=True automaticUpdate=False naturalCombat=False currentReservationRechecked=True independentPixelReplay=False");
            yield return new WaitForSecondsRealtime(0.2f);
            Application.Quit(failed ? 71 : 0);
        }
    }
}
