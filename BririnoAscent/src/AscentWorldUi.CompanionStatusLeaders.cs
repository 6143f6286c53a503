/*
 * Places straight connector lines ("leaders") from each companion status label to a point computed
 * for its actor, and renders a three-segment fallback route from a group of three segments.
 * UpdateCompanionStatusLeaders derives line width, edge and padding from the canvas scale, then
 * for each leader resets the pass state, picks the first reason it cannot be shown, and either
 * writes its geometry and shows it or stores the blocked line as a route snapshot before
 * ObserveDevelopmentCompanionRoutes runs. Each leader goes through BeginCompanionLeaderPass,
 * InstallCompanionStatusLeader and EndCompanionLeaderPass in that order, and only Begin and the
 * show branch set Wanted. ApplyDevelopmentCompanionRoute hides the route group, validates all
 * three segments, then draws them together. The public Development* methods run synthetic geometry
 * or UI checks, throw InvalidProgramException at the first failed requirement and return how many
 * checks ran.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Drives the route search over synthetic rectangles inside a 500 by 400 viewport, from
        /// (0,-100) to (0,100), and returns the number of Require calls made.
        /// </summary>
        public static int DevelopmentCompanionRouteChecks()
        {
            int checks = 0;
            var obstacles = new List<Rect>();
            Rect viewport = new Rect(-250f, -200f, 500f, 400f);
            Vector2 origin = new Vector2(0f, -100f);
            Vector2 end = new Vector2(0f, 100f);
            // A box is clear only when both its min and max corners lie inside the viewport and it
            // overlaps none of the listed obstacles, so the same predicate rejects off-screen
            // lanes and blocked lanes.
            bool Clear(Rect bounds)
            {
                if (!viewport.Contains(bounds.min) || !viewport.Contains(bounds.max)) return false;
                for (int i = 0; i < obstacles.Count; i++) if (bounds.Overlaps(obstacles[i])) return false;
                return true;
            }
            void Require(bool result) { checks++; if (!result) throw new InvalidProgramException(); }
            // A 20 by 40 obstacle centred on the origin-to-end line blocks the straight path; the
            // first candidate found is the left lane at x -48.
            obstacles.Add(new Rect(-10f, -20f, 20f, 40f));
            CompanionRouteResult result = FindDevelopmentCompanionRoute(origin, end, 8f, .5f, Clear,
                out Vector2 first, out Vector2 second, out int candidates);
            Require(result == CompanionRouteResult.Candidate);
            // The waypoints keep the origin's y and the end's y, so the route runs left 48, up 200
            // and back right 48, with the vertical span as its middle segment.
            Require(first == new Vector2(-48f, -100f) && second == new Vector2(-48f, 100f));
            Require(candidates == 1);
            // Each of the three segments, padded by 8, must itself pass the same clearance
            // predicate the search used.
            Require(Clear(DevelopmentRouteSegmentBounds(origin, first, 8f)));
            Require(Clear(DevelopmentRouteSegmentBounds(first, second, 8f)));
            Require(Clear(DevelopmentRouteSegmentBounds(second, end, 8f)));

            // This obstacle spans x -60 to -40, covering the left lane at -48, so the search falls
            // through to the right lane at +48 after trying two candidates.
            obstacles.Add(new Rect(-60f, -20f, 20f, 40f));
            result = FindDevelopmentCompanionRoute(origin, end, 8f, .5f, Clear,
                out first, out second, out candidates);
            Require(result == CompanionRouteResult.Candidate && first.x == 48f && second.x == 48f
                && candidates == 2);

            // A 20 by 20 box around (0,-100) covers the origin, which is expected to be rejected
            // before any lane is tried, so candidates stays 0.
            obstacles.Add(new Rect(-10f, -110f, 20f, 20f));
            Require(FindDevelopmentCompanionRoute(origin, end, 8f, .5f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.OriginBlocked && candidates == 0);
            // The own panel spans x -20 to 20 and y 104 to 124; a zero-length segment at (0,100)
            // and one at (-24,110) are expected to count as clear of it, while a horizontal
            // segment at y 110 crossing from -100 to 48 is not.
            Rect originPanel = new Rect(-20f, 104f, 40f, 20f);
            Require(DevelopmentRouteOwnPanelClear(
                DevelopmentRouteSegmentBounds(new Vector2(0f, 100f), new Vector2(0f, 100f), 8f),
                originPanel));
            Require(!DevelopmentRouteOwnPanelClear(
                DevelopmentRouteSegmentBounds(new Vector2(-100f, 110f), new Vector2(48f, 110f), 8f),
                originPanel));
            Require(DevelopmentRouteOwnPanelClear(
                DevelopmentRouteSegmentBounds(new Vector2(-24f, 110f), new Vector2(-24f, 110f), 8f),
                originPanel));

            // Every lane also touches the target, so endpoint intersection fails before line scans.
            obstacles.RemoveAt(2);
            // RemoveAt(2) drops the origin blocker added third; this box spans x -10 to 10 and y
            // 90 to 110, surrounding the end point (0,100).
            obstacles.Add(new Rect(-10f, 90f, 20f, 20f));
            Require(FindDevelopmentCompanionRoute(origin, end, 8f, .5f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.EndBlocked && candidates == 0);
            obstacles.Clear();
            // A band the full viewport width across y -20 to 20 blocks every vertical middle span,
            // so all 8 candidates are tried and none succeeds.
            obstacles.Add(new Rect(-250f, -20f, 500f, 40f));
            Require(FindDevelopmentCompanionRoute(origin, end, 8f, .5f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.NoCandidate && candidates == 8);
            obstacles.Clear();

            // Py-0066 uses the smaller fixed width for waypoint clearance, so a
            // 24 px-wide lane remains reachable without weakening its text panels.
            obstacles.Add(new Rect(-10f, -20f, 20f, 40f));
            // With the fourth argument at 1 instead of .5, the first lane lands at x -24 rather
            // than -48; zero for that argument, a NaN coordinate or a negative padding are each
            // expected to return Invalid.
            result = FindDevelopmentCompanionRoute(origin, end, 8f, 1f, Clear,
                out first, out second, out candidates);
            Require(result == CompanionRouteResult.Candidate && first.x == -24f && second.x == -24f);
            Require(FindDevelopmentCompanionRoute(origin, end, 8f, 0f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.Invalid);
            Require(FindDevelopmentCompanionRoute(new Vector2(float.NaN, 0f), end, 8f, 1f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.Invalid);
            Require(FindDevelopmentCompanionRoute(origin, end, -1f, 1f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.Invalid);

            // The global search saturates its cap; straight-segment search proves
            // that a blocker-free middle segment alone does not authorize a beam.
            viewport = new Rect(-18f, -200f, 36f, 400f);
            // The viewport is now only x -18 to 18 while the central obstacle still blocks the
            // straight line, so every lateral lane leaves the viewport and all 8 candidates fail.
            Require(FindDevelopmentCompanionRoute(origin, end, 8f, 1f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.NoCandidate && candidates == 8);

            // The authored Py-0066a sample: every acute endpoint is clear, the
            // middle span intersects the fixed objective, and the valid detour wins.
            viewport = new Rect(-960f, -540f, 1920f, 1080f);
            obstacles.Clear();
            // The straight vertical line at x -141.81 padded by 8 reaches x -133.81, past the
            // band's left edge at -136.04, so the direct line is blocked while the lane 48 to the
            // left at x -189.81 is clear.
            origin = new Vector2(-141.81f, 187.53f);
            end = new Vector2(-141.81f, -32.47f);
            obstacles.Add(new Rect(-136.04f, 46.28f, 326f, 40f));
            Require(!Clear(DevelopmentRouteSegmentBounds(origin, end, 8f)));
            result = FindDevelopmentCompanionRoute(origin, end, 8f, .5f, Clear,
                out first, out second, out candidates);
            Require(result == CompanionRouteResult.Candidate && candidates == 1
                && Mathf.Abs(first.x - (origin.x - 48f)) < .001f && second.y == end.y);

            obstacles.Clear();
            // The band starts at (-50.11,-103.92); an origin at (-52.72,-106.28) lies within 8
            // units of that corner on both axes, so the origin is expected to be reported as
            // blocked.
            obstacles.Add(new Rect(-50.11f, -103.92f, 266f, 40f));
            origin = new Vector2(-52.72f, -106.28f);
            end = new Vector2(-52.72f, -132.28f);
            Require(FindDevelopmentCompanionRoute(origin, end, 8f, .5f, Clear,
                out _, out _, out candidates) == CompanionRouteResult.OriginBlocked && candidates == 0);
            Debug.Log("[CompanionRouteCandidateControls] checks=" + checks
                + " passed=True syntheticGeometry=True candidatesNotRendered=True actualCombat=False");
            return checks;
        }

        /// <summary>
        /// Counts obstacles that overlap the leader's line box, stores the first such obstacle and
        /// its source id, and counts how many cover a square of side 2 times padding centred on the
        /// origin or the end. With padding 8 each square is 16 by 16.
        /// </summary>
        private static void AddCompanionLeaderReservation(ref CompanionLeaderReservation snapshot,
            Rect obstacle, Rect lineBounds, Vector2 origin, Vector2 end, float padding, int source)
        {
            // Rect.Overlaps is strict, so an obstacle that only touches the line box's edge is not
            // counted.
            if (!lineBounds.Overlaps(obstacle)) return;
            // Only the first overlapping obstacle fills FirstBounds and FirstSource; later ones
            // just raise the counters.
            if (snapshot.Count == 0)
            {
                snapshot.FirstBounds = obstacle;
                snapshot.FirstSource = source;
            }
            snapshot.Count++;
            Vector2 coverage = Vector2.one * (padding * 2f);
            if (obstacle.Overlaps(new Rect(origin - coverage * .5f, coverage))) snapshot.OriginCovered++;
            if (obstacle.Overlaps(new Rect(end - coverage * .5f, coverage))) snapshot.EndCovered++;
        }

        /// <summary>
        /// Records reservations against the target label, inflated by 8 through TryHudRect, and
        /// against each enemy health bar inflated by 8 on every side. Targets use the label's
        /// instance id as source, bars use their list index.
        /// </summary>
        private void DescribeCompanionLeaderReservations(CompanionStatusLeader leader, float padding)
        {
            if (TryHudRect(targetLabel?.rectTransform, out Rect target, 8f))
                AddCompanionLeaderReservation(ref leader.TargetReservation, target,
                    leader.ClearanceBounds, leader.Origin, leader.End, padding, targetLabel.GetInstanceID());
            // The target reservation is already recorded at this point; health bars are only
            // counted while the overlay root exists and is active in the hierarchy.
            if (overlayRoot == null || !overlayRoot.gameObject.activeInHierarchy) return;
            for (int i = 0; i < enemyHealthBarBounds.Count; i++)
            {
                Rect bar = enemyHealthBarBounds[i];
                Rect protectedBar = Rect.MinMaxRect(bar.xMin - 8f, bar.yMin - 8f,
                    bar.xMax + 8f, bar.yMax + 8f);
                AddCompanionLeaderReservation(ref leader.HealthBarReservation, protectedBar,
                    leader.ClearanceBounds, leader.Origin, leader.End, padding, i);
            }
        }

        public static int DevelopmentCompanionLeaderReservationChecks()
        {
            int checks = 0;
            CompanionLeaderReservation snapshot = default;
            // The line box spans x -1 to 1 and y -1 to 101 around a leader from (0,0) to (0,100);
            // with padding 8 the coverage squares are x -8 to 8 at y -8 to 8 and y 92 to 108.
            Rect line = new Rect(-1f, -1f, 2f, 102f);
            Vector2 origin = Vector2.zero;
            Vector2 end = new Vector2(0f, 100f);
            void Add(Rect obstacle, int source)
            {
                AddCompanionLeaderReservation(ref snapshot, obstacle, line, origin, end, 8f, source);
            }
            void Require(bool result) { checks++; if (!result) throw new InvalidProgramException(); }
            // This obstacle overlaps the line box but neither coverage square, so only Count
            // rises.
            Rect firstObstacle = new Rect(-5f, 40f, 10f, 20f);
            Add(firstObstacle, 7);
            Require(snapshot.Count == 1);
            Require(snapshot.OriginCovered == 0);
            Require(snapshot.EndCovered == 0);
            Require(snapshot.FirstBounds == firstObstacle && snapshot.FirstSource == 7);
            Add(new Rect(-5f, -5f, 10f, 10f), 8);
            Require(snapshot.Count == 2);
            Require(snapshot.OriginCovered == 1);
            // Covering the end raises EndCovered, while FirstSource stays 7 because only the first
            // overlap is stored.
            Add(new Rect(-5f, 95f, 10f, 10f), 9);
            Require(snapshot.EndCovered == 1);
            Require(snapshot.FirstSource == 7);
            // An obstacle starting at x 2 misses the line box that ends at x 1; one starting
            // exactly at x 1 only touches it, so neither is counted and Count stays 3.
            Add(new Rect(2f, 40f, 10f, 20f), 10);
            Require(snapshot.Count == 3);
            Add(new Rect(1f, 40f, 10f, 20f), 11);
            Require(snapshot.Count == 3);
            snapshot = default;
            // A single tall obstacle covering both points adds one to Count, OriginCovered and
            // EndCovered at once.
            Add(new Rect(-5f, -5f, 10f, 110f), 12);
            Require(snapshot.Count == 1 && snapshot.OriginCovered == 1 && snapshot.EndCovered == 1);
            snapshot = default;
            Require(snapshot.Count == 0 && snapshot.OriginCovered == 0 && snapshot.EndCovered == 0);
            Debug.Log("[CompanionLeaderReservationControls] checks=" + checks
                + " passed=True syntheticGeometry=True actualCombat=False");
            return checks;
        }

        /// <summary>
        /// Collects every reason the padded line box is blocked as independent flags, so several
        /// can be set together; Bounds is set when either corner falls outside the overlay root's
        /// rect.
        /// </summary>
        private CompanionLeaderBlocks DescribeCompanionLeaderBlocks(Rect bounds)
        {
            var blocks = CompanionLeaderBlocks.None;
            // HUD elements without a usable rect from TryHudRect never block; the others are
            // compared after an 8-unit margin.
            bool Touches(RectTransform rect)
            {
                return TryHudRect(rect, out Rect fixedUi, 8f) && bounds.Overlaps(fixedUi);
            }
            if (!overlayRoot.rect.Contains(bounds.min) || !overlayRoot.rect.Contains(bounds.max))
                blocks |= CompanionLeaderBlocks.Bounds;
            if (CompanionLabelOverlapsFixedHud(bounds)) blocks |= CompanionLeaderBlocks.FixedHud;
            if (OverlapsRescueLabel(bounds, safeRoot)) blocks |= CompanionLeaderBlocks.Rescue;
            if (OverlapsTargetLabel(bounds)) blocks |= CompanionLeaderBlocks.Target;
            if (OverlapsEnemyHealthBars(bounds, null, 8f)) blocks |= CompanionLeaderBlocks.HealthBar;
            if (Touches(audioSubtitle.rectTransform)) blocks |= CompanionLeaderBlocks.Subtitle;
            if (Touches(fullCombatGuideHud)) blocks |= CompanionLeaderBlocks.Guide;
            if (Touches(localHeroOcclusionPanel)) blocks |= CompanionLeaderBlocks.LocalHero;
            return blocks;
        }

        /// <summary>
        /// Starts a leader's pass. Nothing is wanted until the pass installs a candidate.
        /// </summary>
        private static void BeginCompanionLeaderPass(CompanionStatusLeader leader)
        {
            leader.Wanted = false;
        }

        /// <summary>
        /// Installs the candidate of this pass on the given root. An invalid candidate is never
        /// shown, whatever the pass wanted.
        /// </summary>
        private static void InstallCompanionStatusLeader(RectTransform root,
            CompanionStatusLeader leader, bool valid)
        {
            if (!valid || root == null) leader.Wanted = false;
        }

        /// <summary>
        /// Ends the pass by applying the wanted visibility. Returns whether the root changed.
        /// </summary>
        private static bool EndCompanionLeaderPass(CompanionStatusLeader leader)
            => SetCompanionLeaderVisibility(leader);

        /// <summary>
        /// Draws one straight leader from each placed status to the point above its actor. A
        /// leader is shown only when its padded line box is clear of every reservation and of the
        /// other statuses. A blocked leader stays hidden and hands its origin and end to the route
        /// pass, which may draw a three-segment route in its place.
        /// </summary>
        private void UpdateCompanionStatusLeaders()
        {
            // The line is drawn at least 2 screen pixels wide with an edge of at least 1, the same
            // widths the endpoint bounds of TryCompanionTextEndpointBounds assume.
            float scale = Mathf.Max(.1f, EncounterCanvasScale);
            // Widths are in canvas units, so they grow as the scale shrinks: at scale 1 width 2,
            // edge 1 and padding 6; at .5 width 4, edge 2, padding 8; at .25 width clamps to 5 and
            // edge to 3, padding 9.5. Scale is floored at .1 so the division stays finite.
            float width = Mathf.Clamp(Mathf.Ceil(2f / scale), 2f, 5f);
            float edge = Mathf.Clamp(Mathf.Ceil(1f / scale), 1f, 3f);
            float padding = width * .5f + edge + 4f;
            // Leaders and labels are paired by index; entries beyond the shorter list are not
            // processed.
            for (int index = 0; index < companionStatusLeaders.Count && index < companionLabels.Count; index++)
            {
                CompanionStatusLeader leader = companionStatusLeaders[index];
                Text label = companionLabels[index];
                BeginCompanionLeaderPass(leader);
                // Per-frame diagnostics are reset so values from the previous frame never survive;
                // ClassifierMatched starts true so leaders that never reach the clearance check do
                // not count as mismatches.
                leader.RouteEligible = false;
                leader.ClearanceChecked = false;
                leader.ClassifierMatched = true;
                leader.Blocks = CompanionLeaderBlocks.None;
                leader.TargetReservation = default;
                leader.HealthBarReservation = default;
                Transform actor = null;
                // Reverse lookup from label to actor by linear search; the first matching entry
                // wins and a label with no entry leaves actor null.
                foreach (KeyValuePair<Transform, Text> item in companionStatusLabels)
                    if (item.Value == label) { actor = item.Key; break; }
                leader.Frame = Time.frameCount;
                leader.Actor = actor != null ? actor.GetInstanceID() : 0;
                // The if-chain picks the first applicable reason in order, so a rescue label is
                // reported Unavailable even when leaders are switched off.
                leader.State = CompanionLeaderState.Unavailable;
                if (actor == null || rescueLabels.Contains(label))
                    leader.State = CompanionLeaderState.Unavailable;
                else if (companionLeaderOff)
                    leader.State = CompanionLeaderState.Disabled;
                else if (Application.isMobilePlatform)
                    leader.State = CompanionLeaderState.Mobile;
                else if (!label.gameObject.activeInHierarchy)
                    leader.State = CompanionLeaderState.StatusHidden;
                else
                {
                    Vector2 origin = companionLabelOrigins[index];
                    // The label frame is a rectangle centred on the label's anchoredPosition with
                    // its sizeDelta as size.
                    Rect labelFrame = new Rect(
                        label.rectTransform.anchoredPosition - label.rectTransform.sizeDelta * .5f,
                        label.rectTransform.sizeDelta);
                    if (!TryCompanionLeaderEnd(origin, labelFrame, scale, out Vector2 end))
                        leader.State = CompanionLeaderState.NearPanel;
                    else
                    {
                        leader.Origin = origin;
                        leader.End = end;
                        leader.ClearanceBounds = CompanionRouteSegmentBounds(origin, end, padding);
                        leader.ClearanceChecked = true;
                        leader.Blocks = DescribeCompanionLeaderBlocks(leader.ClearanceBounds);
                        // Clearance decides visibility; the block flags are only compared against
                        // it, and ClassifierMatched is false when "no flags" and "clear" disagree.
                        bool reservationsClear = CompanionLeaderClear(leader.ClearanceBounds);
                        leader.ClassifierMatched = (leader.Blocks == CompanionLeaderBlocks.None) == reservationsClear;
                        // Reservations are recorded whether or not the leader ends up visible.
                        DescribeCompanionLeaderReservations(leader, padding);
                        if (reservationsClear
                            && !CompanionLeaderOverlapsOtherStatus(index, leader.ClearanceBounds))
                        {
                            leader.State = CompanionLeaderState.Visible;
                            leader.Wanted = true;
                            // Four properties are compared per apply, so requests grow by 4 while
                            // writes grow only by those actually changed.
                            int writes = ApplyCompanionLeaderGeometry(leader, origin, end, width, edge);
                            DevelopmentCompanionLeaderGeometryRequests += 4;
                            DevelopmentCompanionLeaderGeometryWrites += writes;
                            Color role = CompanionLeaderRoleColor(companionLabelAccents[index].color);
                            // The colour is assigned only when it differs, so an unchanged role
                            // colour causes no write.
                            if (!leader.Line.color.Equals(role)) leader.Line.color = role;
                        }
                        else
                        {
                            // The blocked straight line is kept as this frame's route snapshot.
                            leader.State = CompanionLeaderState.Reserved;
                            // These fields hold everything the route pass needs to rebuild the
                            // same straight line, stamped with this frame number.
                            leader.RouteEligible = true;
                            leader.RouteSnapshotFrame = Time.frameCount;
                            leader.RouteOwner = actor;
                            leader.RouteOrigin = origin;
                            leader.RouteEnd = end;
                            leader.RouteWidth = width;
                            leader.RouteEdge = edge;
                            leader.RouteScale = scale;
                        }
                    }
                }
                // Install can only cancel Wanted, when the leader is not valid or has no root; End
                // then applies visibility and its result counts activation changes.
                InstallCompanionStatusLeader(leader.Root, leader, leader.Valid);
                if (EndCompanionLeaderPass(leader)) DevelopmentCompanionLeaderActivationChanges++;
            }
            // Routes are evaluated after every leader has been decided, with the same padding and
            // scale used for the straight lines.
            ObserveDevelopmentCompanionRoutes(padding, scale);
        }

        // Headless lifecycle fixture for the installed candidate phase.
        public static int DevelopmentCompanionLeaderLifecycleChecks()
        {
            // The root starts inactive; the expected results show a change is reported only when
            // the wanted state differs from the root's current active state, including after it is
            // deactivated from outside at the end.
            var root = new GameObject("Companion leader lifecycle", typeof(RectTransform));
            int checks = 0;
            try
            {
                root.SetActive(false);
                var leader = new CompanionStatusLeader { Root = (RectTransform)root.transform };
                void Install(bool wanted, bool changed)
                {
                    BeginCompanionLeaderPass(leader);
                    leader.Wanted = wanted;
                    InstallCompanionStatusLeader(leader.Root, leader, leader.Valid);
                    if (EndCompanionLeaderPass(leader) != changed)
                        throw new InvalidProgramException();
                    checks++;
                }
                // The first two calls are the inactive-root preparation invariant.
                Install(false, false);
                Install(true, true);
                Install(true, false);
                Install(true, false);
                Install(false, true);
                Install(false, false);
                Install(true, true);
                root.SetActive(false);
                Install(false, false);
                Install(true, true);
                Install(false, true);
                Debug.Log("[CompanionLeaderLifecycleControls] checks=" + checks
                    + " passed=True syntheticLifecycle=True actualCombat=False"
                    + " performanceBenchmark=False");
                return checks;
            }
            finally
            {
                // The temporary object is destroyed immediately even when a check throws.
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Centres the root on the midpoint, sizes it to the segment length by width plus both
        /// edges, and rotates it to the segment's angle; the line child keeps the length with the
        /// bare width. For (0,0) to (120,0), width 2 and edge 2 this gives position (60,0), outline
        /// (120,6), no rotation and fill (120,2). Returns how many of the four properties were
        /// written.
        /// </summary>
        private static int ApplyCompanionLeaderGeometry(CompanionStatusLeader leader,
            Vector2 origin, Vector2 end, float width, float edge)
        {
            Vector2 delta = end - origin;
            float length = delta.magnitude;
            Vector2 anchored = (origin + end) * .5f;
            Vector2 outlineSize = new Vector2(length, width + edge * 2f);
            // Atan2 gives the segment angle, for example 90 degrees for a line pointing straight
            // up.
            Quaternion rotation = Quaternion.Euler(0f, 0f,
                Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            Vector2 fillSize = new Vector2(length, width);
            int writes = 0;
            // Exact Equals is used because Vector2 == is approximate and would skip sub-epsilon
            // changes such as a 1e-6 shift.
            if (!leader.Root.anchoredPosition.Equals(anchored))
            { leader.Root.anchoredPosition = anchored; writes++; }
            if (!leader.Root.sizeDelta.Equals(outlineSize))
            { leader.Root.sizeDelta = outlineSize; writes++; }
            if (!leader.Root.localRotation.Equals(rotation))
            { leader.Root.localRotation = rotation; writes++; }
            if (!leader.Line.rectTransform.sizeDelta.Equals(fillSize))
            { leader.Line.rectTransform.sizeDelta = fillSize; writes++; }
            return writes;
        }

        /// <summary>
        /// Builds three route segments, each a near-black outline panel with a role-coloured child
        /// line; both are centre-anchored, ignore raycasts, and start inactive until a route is
        /// applied.
        /// </summary>
        private DevelopmentCompanionRouteGroup CreateDevelopmentCompanionRouteGroup(Transform parent)
        {
            var group = new DevelopmentCompanionRouteGroup();
            for (int i = 0; i < 3; i++)
            {
                RectTransform outline = CreatePanel("Fixed route outline " + i, parent,
                    CompanionLeaderOutlineColor());
                SetAnchored(outline, Vector2.one * .5f, Vector2.zero,
                    Vector2.zero, Vector2.one * .5f);
                outline.GetComponent<Image>().raycastTarget = false;
                RectTransform role = CreatePanel("Fixed route role " + i, outline,
                    new Color(.82f, .42f, 1f, .8f));
                var line = role.GetComponent<Image>();
                SetAnchored(line.rectTransform, Vector2.one * .5f, Vector2.zero,
                    Vector2.zero, Vector2.one * .5f);
                line.raycastTarget = false;
                outline.gameObject.SetActive(false);
                group.Segments[i] = new CompanionStatusLeader { Root = outline, Line = line };
            }
            return group;
        }

        /// <summary>
        /// Clears Wanted on all three segments and applies it, so the whole route is hidden
        /// together.
        /// </summary>
        private static void HideDevelopmentCompanionRoute(DevelopmentCompanionRouteGroup group)
        {
            foreach (CompanionStatusLeader leader in group.Segments)
            {
                leader.Wanted = false;
                SetCompanionLeaderVisibility(leader);
            }
        }

        /// <summary>
        /// Draws an axis-aligned route origin, first, second, end: horizontal, then vertical, then
        /// horizontal. It hides the group first, so any rejection leaves all three segments hidden
        /// rather than partly drawn.
        /// </summary>
        private static bool ApplyDevelopmentCompanionRoute(DevelopmentCompanionRouteGroup group,
            Vector2 origin, Vector2 first, Vector2 second, Vector2 end, float width, float edge,
            Func<Rect, bool> clear)
        {
            HideDevelopmentCompanionRoute(group);
            var points = new[] { origin, first, second, end };
            if (clear == null || !float.IsFinite(width) || !float.IsFinite(edge)
                || width <= 0f || edge <= 0f || !origin.y.Equals(first.y)
                || !first.x.Equals(second.x) || !second.y.Equals(end.y)) return false;
            foreach (Vector2 point in points)
                if (!float.IsFinite(point.x) || !float.IsFinite(point.y)) return false;
            // Same padding formula as the straight leaders, for example width 2 and edge 1 give 6.
            float padding = width * .5f + edge + 4f;
            // A zero-length segment, such as origin equal to first, or any padded segment failing
            // the clearance predicate rejects the route.
            for (int i = 0; i < 3; i++)
                if ((points[i + 1] - points[i]).sqrMagnitude <= 0f
                    || !clear(DevelopmentRouteSegmentBounds(points[i], points[i + 1],
                        padding))) return false;
            // Geometry is written only after all three segments pass, so a late failure never
            // moves any segment.
            for (int i = 0; i < 3; i++)
                ApplyCompanionLeaderGeometry(group.Segments[i], points[i], points[i + 1],
                    width, edge);
            foreach (CompanionStatusLeader leader in group.Segments)
            {
                leader.Wanted = true;
                SetCompanionLeaderVisibility(leader);
            }
            return true;
        }

        // Post-install geometry assert: origin, joints, and terminal endpoint
        // reconstruct from the current sizes and rotations.
        private static bool DevelopmentRouteRenderedEndpointsMatch(
            DevelopmentCompanionRouteGroup group, Vector2 origin, Vector2 first,
            Vector2 second, Vector2 end, float width, float edge)
        {
            // Rebuilds each segment's two ends from its current rotation and size and requires
            // them within .02 of the expected points; it also requires active, non-raycast
            // segments with exact outline and fill heights.
            var points = new[] { origin, first, second, end };
            for (int i = 0; i < 3; i++)
            {
                CompanionStatusLeader leader = group.Segments[i];
                RectTransform root = leader.Root;
                if (!root.gameObject.activeInHierarchy || leader.Line.raycastTarget
                    || root.GetComponent<Image>().raycastTarget
                    || !root.sizeDelta.y.Equals(width + edge * 2f)
                    || !leader.Line.rectTransform.sizeDelta.y.Equals(width)) return false;
                // The ends are the root's local points at minus and plus half its width on its own
                // x axis, mapped into the parent's space.
                Vector3 start = root.parent.InverseTransformPoint(
                    root.TransformPoint(new Vector3(-root.rect.width * .5f, 0f, 0f)));
                Vector3 end3 = root.parent.InverseTransformPoint(
                    root.TransformPoint(new Vector3(root.rect.width * .5f, 0f, 0f)));
                if (Vector2.Distance(start, points[i]) > .02f
                    || Vector2.Distance(end3, points[i + 1]) > .02f) return false;
            }
            return true;
        }

        public static int DevelopmentCompanionRouteRenderChecks()
        {
            int checks = 0;
            // The component is disabled so its per-frame update does not run while the route group
            // is tested directly.
            var canvasObject = new GameObject("Fixed route controls", typeof(RectTransform), typeof(Canvas));
            try
            {
                void Require(bool result)
                {
                    checks++;
                    if (!result) throw new InvalidProgramException();
                }
                var viewport = new Rect(-960f, -540f, 1920f, 1080f);
                var obstacles = new List<Rect>();
                bool Clear(Rect bounds)
                {
                    if (!viewport.Contains(bounds.min) || !viewport.Contains(bounds.max)) return false;
                    for (int i = 0; i < obstacles.Count; i++) if (bounds.Overlaps(obstacles[i])) return false;
                    return true;
                }
                var component = canvasObject.AddComponent<AscentWorldUi>();
                component.enabled = false;
                DevelopmentCompanionRouteGroup group = component
                    .CreateDevelopmentCompanionRouteGroup(canvasObject.transform);
                Vector2 origin = new Vector2(288.21f, -446.16f);
                Vector2 first = new Vector2(384.21f, -446.16f);
                Vector2 second = new Vector2(384.21f, -325.1f);
                Vector2 end = new Vector2(288.21f, -325.1f);
                // The canvas factor shrinks upward and grows downward, so a
                // world-fixed Py-0066a route must derive its renderable constants
                // from that scale instead of the normal-scale diagnostic minimum.
                foreach (float uiScale in new[] { .5f, 1f / 1.5f, 1f / .75f })
                {
                    // Scales .5, 2/3 and 4/3 give canvas factors 2, 1.5 and .75, so width is 4, 3
                    // and 2 and edge is 2, 2 and 1 after ceiling and clamping.
                    canvasObject.transform.localScale = Vector3.one * uiScale;
                    float canvasFactor = 1f / uiScale;
                    float renderedWidth = Mathf.Clamp(Mathf.Ceil(2f * canvasFactor), 2f, 5f);
                    float renderedEdge = Mathf.Clamp(Mathf.Ceil(1f * canvasFactor), 1f, 3f);
                    Require(ApplyDevelopmentCompanionRoute(group, origin, first, second, end,
                        renderedWidth, renderedEdge, Clear));
                    Require(DevelopmentRouteRenderedEndpointsMatch(group, origin, first, second,
                        end, renderedWidth, renderedEdge));
                    HideDevelopmentCompanionRoute(group);
                    Require(Array.TrueForAll(group.Segments, leader =>
                        !leader.Root.gameObject.activeSelf && !leader.Line.gameObject.activeSelf));
                    Require(ApplyDevelopmentCompanionRoute(group, origin, first, second, end,
                        renderedWidth, renderedEdge, Clear));
                    // A 2 by 2 blocker on each point and on the midpoint of the vertical span must
                    // reject the route and leave every segment hidden; removing it must let the
                    // same route draw again.
                    Vector2[] blockerCenters = { origin, first, second, end,
                        (first + second) * .5f };
                    for (int i = 0; i < blockerCenters.Length; i++)
                    {
                        obstacles.Add(new Rect(blockerCenters[i] - Vector2.one, Vector2.one * 2f));
                        Require(!ApplyDevelopmentCompanionRoute(group, origin, first, second, end,
                            renderedWidth, renderedEdge, Clear));
                        Require(Array.TrueForAll(group.Segments, leader =>
                            !leader.Root.gameObject.activeSelf && !leader.Line.gameObject.activeSelf));
                        obstacles.Clear();
                        Require(ApplyDevelopmentCompanionRoute(group, origin, first, second, end,
                            renderedWidth, renderedEdge, Clear));
                    }
                    // Shifting every point by the same offset keeps the shape valid; the origin
                    // moves to about (273.2,207.95), still inside the viewport.
                    Vector2 wholeTranslation = new Vector2(-15.01f, 654.11f);
                    Require(ApplyDevelopmentCompanionRoute(group, origin + wholeTranslation,
                        first + wholeTranslation, second + wholeTranslation,
                        end + wholeTranslation, renderedWidth, renderedEdge, Clear));
                    Require(DevelopmentRouteRenderedEndpointsMatch(group, origin + wholeTranslation,
                        first + wholeTranslation, second + wholeTranslation,
                        end + wholeTranslation, renderedWidth, renderedEdge));
                    // A zero span remains invalid after simultaneous translation.
                    Require(!ApplyDevelopmentCompanionRoute(group, origin, origin, second, end,
                        renderedWidth, renderedEdge, Clear));
                    // A NaN coordinate or a zero width is rejected, and the checks below expect
                    // all segments hidden afterwards.
                    Require(!ApplyDevelopmentCompanionRoute(group,
                        new Vector2(float.NaN, 0f), first, second, end,
                        renderedWidth, renderedEdge, Clear));
                    Require(!ApplyDevelopmentCompanionRoute(group, origin, first, second, end,
                        0f, renderedEdge, Clear));
                    Require(Array.TrueForAll(group.Segments, leader =>
                        !leader.Root.gameObject.activeSelf && !leader.Line.gameObject.activeSelf));
                }
                Debug.Log("[CompanionRouteRenderControls] checks=" + checks
                    + " passed=True syntheticUi=True segments=3 atomicHide=True"
                    + " originalGeometrySetter=True paddingUnchanged=True actualCombat=False"
                    + " mainRouteEnabled=False");
                return checks;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(canvasObject);
            }
        }

        /// <summary>
        /// Coroutine that sets up a dark quad in the scene, a route group and a reference
        /// horizontal line on a canvas, waits a frame and captures a baseline, then draws the route
        /// once per style entry and captures each named image after the frame ends. Objects are
        /// released with deferred Destroy in finally.
        /// </summary>
        public static IEnumerator DevelopmentRenderCompanionRouteFixture(Action<string> capture)
        {
            var canvasObject = new GameObject("Fixed route rendered proof", typeof(RectTransform), typeof(Canvas));
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var material = new Material(Shader.Find("Unlit/Color"));
            var route = new GameObject("Rendered route line", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image));
            try
            {
                quad.transform.position = new Vector3(0f, 4f, 12f);
                quad.transform.localScale = new Vector3(18f, 18f, 1f);
                material.color = new Color(.03f, .10f, .05f);
                quad.GetComponent<Renderer>().material = material;
                canvasObject.transform.localScale = Vector3.one;
                var component = canvasObject.AddComponent<AscentWorldUi>();
                component.enabled = false;
                DevelopmentCompanionRouteGroup group = component
                    .CreateDevelopmentCompanionRouteGroup(canvasObject.transform);
                var rect = route.GetComponent<RectTransform>();
                rect.SetParent(canvasObject.transform, false);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(96f, 2f);
                rect.anchoredPosition = new Vector2(0f, -288f);
                rect.localRotation = Quaternion.identity;
                route.GetComponent<Image>().color = new Color(.82f, .42f, 1f, .92f);
                yield return null;
                capture?.Invoke("rendered-route-baseline");
                var proof = new[]
                {
                    new { File = "rendered-route-base.png", Color = new Color(.70f,.18f,.96f), LineW=2f, LineH=3f, Width=24f, Edge=6f },
                    new { File = "rendered-route-accessibility.png", Color = new Color(.90f,.54f,1f), LineW=3f, LineH=4f, Width=36f, Edge=8f },
                    new { File = "rendered-route-high-contrast.png", Color = new Color(1f,.24f,.87f), LineW=4f, LineH=7f, Width=54f, Edge=7f },
                };
                // The route runs 192 units right along the top, 256 down, then 192 back left.
                var points = new[] { new Vector2(-96f,96f), new Vector2(96f,96f), new Vector2(96f,-160f), new Vector2(-96f,-160f) };
                foreach (var p in proof)
                {
                    rect.sizeDelta = new Vector2(96f, p.LineW);
                    route.GetComponent<Image>().color = p.Color;
                    // The clearance predicate always passes here, so only the shape, finiteness
                    // and size checks can reject the route.
                    if (!ApplyDevelopmentCompanionRoute(group, points[0], points[1], points[2],
                        points[3], p.Width, p.Edge, r => true))
                        throw new InvalidProgramException();
                    yield return null; yield return new WaitForEndOfFrame();
                    capture?.Invoke(p.File);
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(canvasObject);
                UnityEngine.Object.Destroy(quad);
                UnityEngine.Object.Destroy(material);
            }
        }

        /// <summary>
        /// Checks that geometry writes happen exactly when a property differs, counting each write.
        /// </summary>
        public static int DevelopmentCompanionLeaderGeometryWriteChecks()
        {
            int checks = 0;
            var root = new GameObject("Leader exact geometry", typeof(RectTransform));
            var strokeObject = new GameObject("Stroke", typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image));
            try
            {
                strokeObject.transform.SetParent(root.transform, false);
                var leader = new CompanionStatusLeader { Root = (RectTransform)root.transform };
                strokeObject.TryGetComponent(out leader.Line);
                Vector2 origin = Vector2.zero, end = new Vector2(120f, 0f);
                void Require(bool result)
                {
                    checks++;
                    if (!result) throw new InvalidProgramException();
                }
                // Exact dimensions cover width 2/edge 2 and width 3/edge 2 combinations.
                Require(ApplyCompanionLeaderGeometry(leader, origin, end, 2f, 2f) == 3);
                Require(ApplyCompanionLeaderGeometry(leader, origin, end, 2f, 2f) == 0);
                Require(leader.Root.anchoredPosition.Equals(new Vector2(60f, 0f)));
                Require(leader.Root.sizeDelta.Equals(new Vector2(120f, 6f)));
                Require(leader.Line.rectTransform.sizeDelta.Equals(new Vector2(120f, 2f)));
                // Reset to a stale equivalent state so each property's exact
                // setter branch is independently proven by the complete path.
                leader.Root.anchoredPosition = Vector2.one;
                leader.Root.sizeDelta = Vector2.one;
                leader.Root.localRotation = Quaternion.Euler(0f, 0f, 30f);
                leader.Line.rectTransform.sizeDelta = Vector2.one;
                Require(ApplyCompanionLeaderGeometry(leader, origin, end, 2f, 2f) == 4);
                Require(ApplyCompanionLeaderGeometry(leader, origin, end, 2f, 2f) == 0);
                // A tiny change passes approximate == but not exact Equals.
                Vector2 tiny = new Vector2(0f, 1e-6f);
                Require(origin == tiny && !origin.Equals(tiny));
                Require(ApplyCompanionLeaderGeometry(leader, origin + tiny, end + tiny,
                    2f, 2f) == 1);
                Require(leader.Root.anchoredPosition.y.Equals(tiny.y));
                // Width 3 changes the outline height to 3 plus 2 times 2, that is 7, and the fill
                // height to 3, giving two writes.
                Require(ApplyCompanionLeaderGeometry(leader, origin + tiny, end + tiny,
                    3f, 2f) == 2);
                // Writes still land on an inactive root: a 240-long segment moves the centre to
                // (120,0) and resizes outline and fill, three writes, and reactivating changes
                // nothing.
                root.SetActive(false);
                Require(ApplyCompanionLeaderGeometry(leader, origin,
                    new Vector2(240f, 0f), 3f, 2f) == 3);
                Require(!root.activeSelf && leader.Root.sizeDelta.Equals(new Vector2(240f, 7f)));
                root.SetActive(true);
                Require(ApplyCompanionLeaderGeometry(leader, origin,
                    new Vector2(240f, 0f), 3f, 2f) == 0);
                Debug.Log("[CompanionLeaderGeometryWriteControls] checks=" + checks
                    + " passed=True syntheticUi=True exactCurrentPropertyComparison=True"
                    + " cachedGeometry=False actualCombat=False performanceBenchmark=False");
                return checks;
            }
            finally
            {
                // Destroying the root also removes the stroke child parented under it.
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Keeps the accent's RGB and forces alpha to .92.
        /// </summary>
        private static Color CompanionLeaderRoleColor(Color accent)
        {
            accent.a = .92f;
            return accent;
        }

        /// <summary>
        /// Opaque near-black used behind every leader and route line as its outline.
        /// </summary>
        private static Color CompanionLeaderOutlineColor() => new Color(.008f, .012f, .025f, 1f);

        /// <summary>
        /// Public wrappers that return the private role and outline colours unchanged.
        /// </summary>
        public static Color DevelopmentCompanionLeaderRoleColor(Color accent)
        { return CompanionLeaderRoleColor(accent); }

        public static Color DevelopmentCompanionLeaderOutlineColor()
        { return CompanionLeaderOutlineColor(); }

    }
}
