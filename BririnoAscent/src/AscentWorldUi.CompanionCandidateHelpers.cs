/*
 * Supports the placement of companion status labels and the development fixtures that check it.
 * The clearance tests pad a candidate label rectangle and test it for overlap against reserved HUD
 * areas, and the acceptance wrappers count each rejection on a guard request. The logger turns a
 * finished search's counters into trace rows and stores its placement decision, and the check
 * helpers count each check and throw InvalidOperationException on the first failure. All state
 * passes through the ref structs declared at the end, so counters and lazily captured geometry
 * carry from one call to the next within a search and stay visible to the caller.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// The count is incremented before the test, so a failing check is included in the count.
        /// Because the count is passed by ref, the caller's counter advances. The other check
        /// helpers below follow this same pattern with their own messages.
        /// </summary>
        static void OriginCheck(bool value, ref OriginCheckCount count)
        {
            count.checks++;
            if (!value) throw new System.InvalidOperationException("Origin cached lane geometry differs from original arithmetic.");
        }
        static void OriginFineCheck(bool value, string detail, ref OriginFineReselectionCheckCount count)
        {
            count.checks++;
            if (!value) throw new System.InvalidOperationException("Origin fine reselection: " + detail);
        }
        static void OriginEdgeCheck(bool value, string detail, ref OriginEdgeCheckCount count)
        {
            count.checks++;
            if (!value) throw new System.InvalidOperationException("Origin edge geometry: " + detail);
        }
        /// <summary>
        /// Builds a rectangle centered on the candidate with full extent 2 × half and reports clear
        /// when it misses the reservation. For example, candidate (100, 50) with half (20, 10)
        /// spans x 80..120 and y 40..60. Unity's Overlaps uses strict comparisons, so a rectangle
        /// that only touches an edge of the reservation still counts as clear.
        /// </summary>
        static bool OriginFineCommitClear(Vector2 candidate, ref OriginFineCommitCandidate commit) => !new Rect(candidate - commit.half, commit.half * 2f).Overlaps(commit.reservation);
        static void OriginFineRejectCheck(bool value, ref OriginFineRejectCount count)
        {
            count.checks++;
            if (!value) throw new System.InvalidOperationException("Origin saturated refinement escaped its current clearance or original query budget.");
        }
        /// <summary>
        /// Lays out the first background and accent behind the fixture label and copies the label's
        /// active state to both. The background takes the case size and the label's anchored
        /// position, and the label is moved last among its siblings so it draws above the
        /// background. With centered pivots, the accent is 3 wide and its center is offset left by
        /// size.x / 2 − 1.5, which puts its left edge on the background's left edge. For example,
        /// width 200 gives an offset of 98.5, so the accent spans −100..−97.
        /// </summary>
        static void PrepareFirstSafeBackground(ref FirstSafeRouteFixture fixture, ref FirstSafeRouteCase routeCase)
        {
            RectTransform background = fixture.ui.companionLabelBackgrounds[0];
            background.sizeDelta = routeCase.size;
            background.anchoredPosition = fixture.label.rectTransform.anchoredPosition;
            background.SetSiblingIndex(1);
            background.gameObject.SetActive(fixture.label.gameObject.activeSelf);
            fixture.label.transform.SetAsLastSibling();
            RectTransform accent = fixture.ui.companionLabelAccents[0].rectTransform;
            accent.sizeDelta = new Vector2(3f, routeCase.size.y);
            accent.anchoredPosition = background.anchoredPosition + Vector2.left * (routeCase.size.x * .5f - 1.5f);
            accent.SetSiblingIndex(2);
            accent.gameObject.SetActive(fixture.label.gameObject.activeSelf);
        }
        /// <summary>
        /// Captures one render frame as a key=value row plus metadata. The file name zero-pads the
        /// case number, so case 7, kind "a", phase 2 gives OriginFirstSafe-07-a-2.png. Passed
        /// reflects attempt.failed at the moment of capture. historyFrame is −1 when the label has
        /// no lane history, and segments is 3 only when routed. The label's decision is read from
        /// companionPlacementDecisions, which LogCompanionEndpointDecisions fills. Spaces are
        /// stripped from the blocks text so the row stays a list of space-separated pairs.
        /// </summary>
        static CompanionFirstSafeRenderSample FirstSafeRenderSample(int phase, Vector2 point, bool clear, bool route, bool retained, int previousFrame, ref FirstSafeRouteAttempt attempt, ref FirstSafeRouteFixture fixture, ref FirstSafeRouteProbe probe, ref FirstSafeRouteLane lane, ref FirstSafeRouteTraceContext trace)
        {
            CompanionFirstSafeRenderSample sample = new CompanionFirstSafeRenderSample { Checks = attempt.checks, Frame = Time.frameCount, File = string.Format("OriginFirstSafe-{0:00}-{1}-{2}.png", attempt.cases, probe.kind, phase), Label = fixture.label, Leader = fixture.leader, Routed = route, Active = fixture.label.gameObject.activeSelf, Passed = !attempt.failed };
            sample.Row = string.Format("[CompanionOriginFirstSafeRender] case={0} kind={1} lane={2} horizontal={3:R} phase={4} frame={5} previousFrame={6} actor={7} slot={8} enabled={9} selected={10:R} endpointClear={11} routed={12} segments={13} retained={14} active={15} checks={16} historyFrame={17} decisionPreviousFrame={18} preferredChecked={19} preferredBlocks={20} routeSelectionFrame={21} routeCandidate={22} routeRetained={23} scale={24:R} fontSize={25} file=OriginFirstSafe-{26:00}-{27}-{28}.png originalPlacement=True originalCompleteRoute=True consecutiveFrames=True frozenUi=True automaticUpdate=False naturalCombat=False historyGuardChanged=False reservationsChanged=False geometryReservationsOnly=True", attempt.cases, probe.kind, lane.lane, trace.horizontal, phase, Time.frameCount, previousFrame, fixture.actor.transform.GetInstanceID(), fixture.label.GetInstanceID(), fixture.enabled, point, clear, route, route ? 3 : 0, retained, fixture.label.gameObject.activeSelf, attempt.checks, fixture.ui.companionLaneHistory.TryGetValue(fixture.label, out CompanionLaneHistory first) ? first.Frame : -1, fixture.ui.companionPlacementDecisions[fixture.label].PreviousFrame, fixture.ui.companionPlacementDecisions[fixture.label].PreferredChecked, fixture.ui.companionPlacementDecisions[fixture.label].PreferredBlocks.ToString().Replace(" ", ""), fixture.leader.RouteSelectionFrame, fixture.leader.RouteCandidate, fixture.leader.RouteRetained, fixture.ui.EncounterCanvasScale, fixture.label.fontSize, attempt.cases, probe.kind, phase);
            return sample;
        }
        static Text FirstSafeText(string name, ref FirstSafeRouteFixture fixture)
        {
            // Passing false as the second argument to SetParent keeps the new object's local
            // values instead of preserving its world position under the safe root.
            Text text = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.transform.SetParent(fixture.safe, false);
            return text;
        }
        /// <summary>
        /// On a failure, this records it in both failed and allPassed. It throws only outside
        /// render mode, so a render run keeps going and reports the failure through each later
        /// sample's Passed flag.
        /// </summary>
        static void FirstSafeParity(bool valid, ref FirstSafeRouteAttempt attempt)
        {
            attempt.checks++;
            if (!valid)
            {
                attempt.failed = true;
                attempt.allPassed = false;
                if (!attempt.render) throw new System.InvalidOperationException("First safe Origin endpoint protection differs from its frozen route control.");
            }
        }
        static void FirstSafeCheck(bool valid, string detail, ref FirstSafeCheckContext context)
        {
            context.checks++;
            if (!valid) throw new System.InvalidOperationException("Fresh geometry: " + detail);
        }

        /// <summary>
        /// Compares raw IEEE bits instead of using ==. As a result, 0 and −0 differ, and two NaNs
        /// with identical bits compare equal. For example, (0, 1) against (−0, 1) returns false.
        /// </summary>
        internal static bool FiniteFloatBitsEqual(Vector2 left, Vector2 right) =>
            System.BitConverter.SingleToInt32Bits(left.x) == System.BitConverter.SingleToInt32Bits(right.x)
            && System.BitConverter.SingleToInt32Bits(left.y) == System.BitConverter.SingleToInt32Bits(right.y);

        static void FreshRefineCheck(bool value, string detail, ref FreshRefineCheckContext context)
        {
            context.checks++;
            if (!value) throw new System.InvalidOperationException("Fresh refinement: " + detail);
        }

        /// <summary>
        /// Pads the centered text rectangle by 4 on every side. For example, size (100, 20) at the
        /// origin spans x −54..54 and y −14..14. It is clear only if that padded rectangle misses
        /// the obstacle.
        /// </summary>
        static bool FreshTextEndpointClear(Vector2 point, ref FreshTextEndpointClearance clearance, ref FreshTextClearRectangle rectangle) => !new Rect(point - clearance.size * .5f - Vector2.one * 4f, clearance.size + Vector2.one * 8f).Overlaps(rectangle.obstacle);
        static bool FreshFixedEndpointClear(Vector2 point, ref FreshFixedEndpointClearance clearance, ref FreshFixedClearRectangle rectangle)
        {
            // The rectangle's minimum corner is point − half, not point − size / 2, so it is
            // centered on the point only when half equals (size + 8) / 2.
            Rect rect = new Rect(point - rectangle.half, clearance.size + Vector2.one * 8f);
            // Clear requires missing both the left and the right rectangle.
            return !rect.Overlaps(rectangle.left) && !rect.Overlaps(rectangle.right);
        }

        /// <summary>
        /// Reflects the rectangle across x = 0 and keeps y unchanged; the width is preserved. For
        /// example, x 10..30 becomes −30..−10.
        /// </summary>
        internal static Rect FreshDevelopmentMirror(Rect value) => Rect.MinMaxRect(-value.xMax, value.yMin, -value.xMin, value.yMax);
        static void FreshCornerCheck(bool good, string detail, ref FreshDiagonalCornerCheck check)
        {
            check.checks++;
            if (!good) throw new System.InvalidOperationException("Companion corner: " + detail);
        }

        /// <summary>
        /// Uses the wider guide padding of 8 per side, which adds 16 to each dimension, instead of
        /// the text padding of 4.
        /// </summary>
        static bool FreshGuideEndpointClear(Vector2 point, ref FreshGuideEndpointClearance clearance) => !new Rect(point - clearance.size * .5f - Vector2.one * 8f, clearance.size + Vector2.one * 16f).Overlaps(clearance.obstacle);
        /// <summary>
        /// Counts on the clearance record itself, so a clearance used for this check also carries
        /// the check count.
        /// </summary>
        static void FreshSideEscapeCheck(bool valid, string detail, ref FreshGuideEndpointClearance clearance)
        {
            clearance.checks++;
            if (!valid) throw new System.InvalidOperationException("Companion side escape control: " + detail);
        }

        static void OriginLeaderEndpointCheck(Vector2 origin, float scale, bool visible, Vector2 expected, ref OriginLeaderEndpointContext context)
        {
            context.checks++;
            // Visibility and the revealed point are checked together. Unity's Vector2 inequality
            // is approximate, so tiny float drift passes. The expected point must match whatever
            // TryCompanionLeaderEnd writes even when the endpoint is hidden.
            bool endpoint = TryCompanionLeaderEnd(origin, context.rect, scale, out Vector2 revealed);
            if (endpoint != visible || revealed != expected) throw new System.InvalidOperationException("Companion leader endpoint mismatch");
        }

        static void OriginHistoryDecoderCheck(CompanionLaneHistory value, CompanionHistoryBreak expected, ref OriginHistoryDecoderProbe probe, ref OriginHistoryTrace trace)
        {
            probe.checks++;
            // Keeps the two decoders consistent. The break description must equal the expected
            // value, and CompanionLaneCanFollow must return true exactly when the expected value
            // is Matched and false for every other break.
            if (DescribeCompanionHistoryBreak(trace.previous, value) != expected || CompanionLaneCanFollow(trace.previous, value) != (expected == CompanionHistoryBreak.Matched)) throw new System.InvalidOperationException("Companion history decoder: " + expected);
        }

        /// <summary>
        /// Measures the label at the given font size with wrapping. The width is measured first and
        /// clamped through TargetLabelWidth. That width then becomes the generation extent, so the
        /// height is the wrapped height at that width, which makes the order of steps matter.
        /// Dividing by unit converts measured sizes back to layout units. The height is rounded up
        /// with a floor of 24. For example, 50 / 2 gives 25, while 30 / 2 gives 15, which is raised
        /// to 24.
        /// </summary>
        Vector2 ValidCompanionTextSize(int size, ref ValidCompanionTextGeometry geometry)
        {
            var settings = targetLabel.GetGenerationSettings(Vector2.zero); settings.fontSize = size; settings.horizontalOverflow = HorizontalWrapMode.Wrap;
            float width = TargetLabelWidth(targetCaptionMeasure.GetPreferredWidth(geometry.copy, settings) / geometry.unit, geometry.safeWidth, true); settings.generationExtents = new Vector2(width, 0f);
            float height = Mathf.Max(24f, Mathf.Ceil(targetCaptionMeasure.GetPreferredHeight(geometry.copy, settings) / geometry.unit));
            return new Vector2(width, height);
        }

        bool TryPlaceValidCompanionText(Vector2 point, Vector2 extent, ref ValidCompanionTextPlacementContext context)
        {
            // The rectangle must lie wholly inside the available area, though edges may touch.
            // Each reservation after that can only clear the flag; none of them sets it back.
            Rect rect = new Rect(point - extent * .5f, extent);
            bool clear = rect.xMin >= context.available.xMin && rect.xMax <= context.available.xMax && rect.yMin >= context.available.yMin && rect.yMax <= context.available.yMax;
            // The target obstacles were padded by 8 when they were added, so no padding is applied
            // here. Companion backgrounds use padding 4, while edge guidance and revive use 8.
            // Only items for which TryHudRect yields a rectangle take part.
            foreach (Rect obstacle in targetLabelObstacles) if (rect.Overlaps(obstacle)) clear = false;
            foreach (RectTransform item in companionLabelBackgrounds) if (TryHudRect(item, out Rect other, 4f) && rect.Overlaps(other)) clear = false;
            foreach (RectTransform item in edgeGuidanceHud) if (TryHudRect(item, out Rect other, 8f) && rect.Overlaps(other)) clear = false;
            if (TryHudRect(reviveDirectionHud, out Rect revive, 8f) && rect.Overlaps(revive)) clear = false;
            return clear;
        }

        /// <summary>
        /// Stores the rectangle with padding 8 already applied. The list is only appended to here,
        /// so clearing it is up to the caller.
        /// </summary>
        void AddTargetLabelObstacle(RectTransform item) { if (TryHudRect(item, out Rect rect, 8f)) targetLabelObstacles.Add(rect); }
        /// <summary>
        /// Ignores null enemies, bosses and any enemy already present, so the candidate list holds
        /// each non-boss enemy once.
        /// </summary>
        void AddEnemyHealthBarCandidate(EnemyAgent enemy) { if (enemy == null || enemy.IsBoss || enemyBarCandidates.Contains(enemy)) return; enemyBarCandidates.Add(enemy); }
        static void BackdropCheck(bool valid, ref BackdropCheckPolicy policy) { policy.checks++; if (!valid) throw new System.InvalidOperationException("Backdrop exact geometry mismatch"); }
        /// <summary>
        /// Returns false when TryHudRect yields no rectangle, so an obstacle it cannot measure
        /// never blocks.
        /// </summary>
        bool OverlapsTargetLabelObstacles(RectTransform obstacle, ref TargetLabelObstacleProbe probe) => TryHudRect(obstacle, out Rect rect, 8f) && probe.rect.Overlaps(rect);

        bool AcceptCompanionTextCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionEndpointGuardRequest request)
        {
            // When preservation is off, the candidate is accepted without evaluating the predicate
            // at all. Otherwise a failed predicate adds one to the matching rejection counter. The
            // three wrappers that follow use the same pattern for their own reservations.
            if (!request.preserveTextEndpoints || EndpointClearOfTargetAndSubtitle(candidate, ref endpoint)) return true;
            request.textEndpointRejected++; return false;
        }
        bool AcceptCompanionFixedCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionEndpointGuardRequest request)
        {
            if (!request.preserveFixedEndpoints || EndpointClearOfFixedHud(candidate, ref endpoint)) return true;
            request.fixedEndpointRejected++; return false;
        }
        bool AcceptCompanionGuideCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionEndpointGuardRequest request)
        {
            if (!request.preserveGuideEndpoints || EndpointClearOfGuide(candidate, ref endpoint)) return true;
            request.guideEndpointRejected++; return false;
        }
        bool AcceptCompanionHealthBarCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionEndpointGuardRequest request)
        {
            if (!request.preserveHealthBarEndpoints || EndpointClearOfHealthBars(candidate, ref endpoint)) return true;
            request.healthBarEndpointRejected++; return false;
        }
        bool AcceptCompanionFreshTextCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionFreshGuardRequest request)
        {
            // The fresh wrappers share the same clearance predicates as the ones above but keep
            // their own flags and counters, so rejections in fresh searches are tallied
            // separately.
            if (!request.preserveFreshTextEndpoints || EndpointClearOfTargetAndSubtitle(candidate, ref endpoint)) return true;
            request.freshTextEndpointRejected++; return false;
        }
        bool AcceptCompanionFreshFixedCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionFreshGuardRequest request)
        {
            if (!request.preserveFreshFixedEndpoints || EndpointClearOfFixedHud(candidate, ref endpoint)) return true;
            request.freshFixedEndpointRejected++; return false;
        }
        bool AcceptCompanionFreshGuideCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionFreshGuardRequest request)
        {
            if (!request.preserveFreshGuideEndpoints || EndpointClearOfGuide(candidate, ref endpoint)) return true;
            request.freshGuideEndpointRejected++; return false;
        }
        bool AcceptCompanionFreshHealthBarCandidate(Vector2 candidate, ref CompanionEndpointCandidate endpoint, ref CompanionFreshGuardRequest request)
        {
            if (!request.preserveFreshHealthBarEndpoints || EndpointClearOfHealthBars(candidate, ref endpoint)) return true;
            request.freshHealthBarEndpointRejected++; return false;
        }

        void LogCompanionEndpointDecisions(ref CompanionEndpointCandidate search)
        {
            // Each trace row is written only when its counters show activity and its trace flag is
            // set. The counters come from the ref search record that the clearance queries
            // advanced.
            if (search.candidatePanelQueries > 0 && (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture))
                Debug.Log($"[CompanionCandidateGeometryTrace] frame={Time.frameCount} slot={search.label.GetInstanceID()} panelQueries={search.candidatePanelQueries} reservedQueries={search.candidateReservedQueries} captures={(search.candidateGeometryCaptured ? 1 : 0)} mismatches={search.candidateGeometryMismatches} originalBoundsBitsCompared=True perSearch=True lazy=True fastPathUnchanged=True panelPadding=4 reservedPadding=8 originalPredicateOrder=True reservationResultsCached=False geometryAcrossFrames=False historyGuardChanged=False performanceBenchmark=False");
            if (search.endpointSnapshot.Queries > 0 && (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture))
                Debug.Log($"[CompanionEndpointSnapshotTrace] frame={Time.frameCount} slot={search.label.GetInstanceID()} queries={search.endpointSnapshot.Queries} calculations={search.endpointSnapshot.Calculations} avoided={search.endpointSnapshot.Queries - search.endpointSnapshot.Calculations} mismatches={search.endpointSnapshotMismatches} passed={search.endpointSnapshotMismatches == 0} exactKey=True perSearch=True originalGeometry=True valueType=True reservationResultsCached=False additionalPredicateCalls=False retainedFastPathUnchanged=True reservationsChanged=False historyGuardChanged=False smoothing=False performanceBenchmark=False");
            if (search.placedStatusQueries > 0 && companionFixedHudSnapshotTrace)
                Debug.Log($"[CompanionPlacedStatusSnapshotTrace] frame={Time.frameCount} slot={search.label.GetInstanceID()} queries={search.placedStatusQueries} reads={search.placedStatusReads} originalReads={search.placedStatusOriginalReads} mismatches={search.placedStatusMismatches} passed={search.placedStatusMismatches == 0} lazy=True perSearch=True desktopStatus=True rescue=False originalOrder=True activationPolicyChanged=False reservationsChanged=False historyGuardChanged=False smoothing=False performanceBenchmark=False");
            if (search.snapshotFixedHud && companionTargetSnapshotTrace)
                Debug.Log($"[CompanionTargetSnapshotTrace] frame={Time.frameCount} slot={search.label.GetInstanceID()} queries={search.targetQueries} captured={search.targetCaptured} active={search.targetActive} snapshotCornerReads={search.targetSnapshotReads} legacyCornerReads={search.targetLegacyReads} mismatches={search.targetMismatches} passed={search.targetMismatches == 0} lazy=True perSearch=True desktopStatus=True rescue=False sameFrame=True reservationsChanged=False historyGuardChanged=False smoothing=False performanceBenchmark=False freshSearch={search.freshSnapshotSearch}");
            if (search.snapshotFixedHud && companionFixedHudSnapshotTrace)
                Debug.Log($"[CompanionFixedHudSnapshotTrace] frame={Time.frameCount} slot={search.label.GetInstanceID()} rectangles={companionFixedHudSnapshot.Count} queries={search.fixedHudQueries} snapshotCornerReads={search.snapshotCornerReads} legacyCornerReads={search.legacyCornerReads} mismatches={search.fixedHudMismatches} passed={search.fixedHudMismatches == 0} perSearch=True desktopStatus=True rescue=False sameFrame=True reservationsChanged=False historyGuardChanged=False smoothing=False performanceBenchmark=False freshSearch={search.freshSnapshotSearch}");
            // Without a decision request, the method only logs and stores nothing.
            if (!search.decisionRequested) return;
            Transform actor = null;
            // Finds the actor by scanning companionStatusLabels for the first entry whose value is
            // this label. A label with no owner ends the method before any decision is stored.
            foreach (var pair in companionStatusLabels) if (pair.Value == search.label) { actor = pair.Key; break; }
            if (actor == null) return;
            search.decision.Frame = Time.frameCount; search.decision.Actor = actor.GetInstanceID(); search.decision.Camera = search.camera.GetInstanceID();
            // With a null camera, WorldToScreenPoint returns the world point's x and y, so these
            // positions are the canvas's world coordinates of the safe-root points.
            search.decision.Projected = RectTransformUtility.WorldToScreenPoint(null, safeRoot.TransformPoint(search.origin));
            search.decision.Position = RectTransformUtility.WorldToScreenPoint(null, search.label.rectTransform.TransformPoint(search.label.rectTransform.rect.center));
            // Vertical is set from the current history here, before the nominal point below reads
            // it.
            search.decision.Bounds = search.bounds; search.decision.Safe = safeRoot.rect; search.decision.PixelRect = search.camera.pixelRect; search.decision.Scale = EncounterCanvasScale; search.decision.Size = search.size; search.decision.Vertical = search.current.Vertical;
            // Lanes are stacked a label height plus 8 apart. For example, size.y 20, lane 2 and
            // vertical 3 give a y offset of 2 × 28 + 3 = 59 above the origin.
            Vector2 nominal = search.origin + new Vector2(search.decision.Horizontal, search.decision.Lane * (search.size.y + 8f) + search.decision.Vertical);
            search.decision.NominalPosition = RectTransformUtility.WorldToScreenPoint(null, safeRoot.TransformPoint(nominal));
            search.decision.LanePosition = RectTransformUtility.WorldToScreenPoint(null, safeRoot.TransformPoint(CompanionLanePoint(search.origin, search.size, search.bounds, search.decision.Lane, search.decision.Horizontal, search.decision.Vertical)));
            search.decision.OriginFineFollow = search.hasHistory && search.previous.OriginFineSelected;
            // The decision is stored before the follow traces, and those traces read fields from
            // it.
            companionPlacementDecisions[search.label] = search.decision;
            // nextFrame is true only when the previous history was recorded on the frame just
            // before this one.
            if (search.hasHistory && search.previous.OriginFineSelected)
                Debug.Log($"[CompanionOriginSelectionFollowTrace] frame={Time.frameCount} actor={actor.GetInstanceID()} slot={search.label.GetInstanceID()} previousFrame={search.previous.Frame} historyBreak={search.decision.HistoryBreak} retained={search.decision.Retained} placed={search.placed} remembered={search.remember && search.placed} currentClear={search.originFollowCurrentClear} overflow={search.decision.Overflow} previousLane={search.previous.Lane} lane={search.current.Lane} previousHorizontal={search.previous.Horizontal:R} horizontal={search.current.Horizontal:R} previousVertical={search.previous.Vertical:R} vertical={search.current.Vertical:R} classifierMatched={search.decision.ClassifierMatched} preferredChecked={search.decision.PreferredChecked} preferredClear={search.decision.PreferredChecked && search.decision.PreferredBlocks==CompanionCandidateBlocks.None} preferredBlocks={search.decision.PreferredBlocks.ToString().Replace(" ", "")} preferredWitness=True additionalPredicateReads=False nextFrame={search.previous.Frame==Time.frameCount-1} originalHistory=True currentReservations=True historyClockAdvanced=False smoothing=False naturalCombatCertified=False performanceBenchmark=False");
            if (search.hasHistory && search.previous.Merged) Debug.Log($"[CompanionMergedHistoryFollowTrace] frame={Time.frameCount} actor={actor.GetInstanceID()} slot={search.label.GetInstanceID()} previousFrame={search.previous.Frame} historyBreak={search.decision.HistoryBreak} retained={search.decision.Retained} currentClear={search.mergedFollowCurrentClear} overflow={search.decision.Overflow} preferredChecked={search.decision.PreferredChecked} preferredBlocks={search.decision.PreferredBlocks} classifierMatched={search.decision.ClassifierMatched} originTravel={Vector2.Distance(search.previous.Origin,search.origin):R} originalGuards=True currentReservations=True historyClockAdvanced=False smoothing=False combatSafetyCertified=False");
        }

        /// <summary>
        /// Unlike CompanionCandidateClear, this evaluates every reservation and ORs its flag into
        /// the result, so the caller learns all the blockers rather than just the first.
        /// </summary>
        CompanionCandidateBlocks EvaluateCompanionCandidate(Vector2 point, ref CompanionEndpointCandidate search)
        {
            var blocks = CompanionCandidateBlocks.None;
            Rect candidate = new Rect(point - search.size * .5f - Vector2.one * 4f, search.size + Vector2.one * 8f);
            // Reserved companion rectangles are built from the anchored position and the rect
            // size, which centers them when pivots are centered. They are tested against the
            // candidate padded by 4.
            foreach (var reserved in placedCompanionLabels) if (candidate.Overlaps(new Rect(reserved.rectTransform.anchoredPosition - reserved.rectTransform.rect.size * .5f, reserved.rectTransform.rect.size))) blocks |= CompanionCandidateBlocks.Companion;
            var padded = new Rect(point - search.size * .5f - Vector2.one * 8f, search.size + Vector2.one * 16f);
            if (FixedHudConflictWithTrace(candidate, ref search)) blocks |= CompanionCandidateBlocks.FixedHud;
            if (CompanionSubtitleConflict(search.rescue, padded, search.reserveSubtitle, search.subtitleBounds)) blocks |= CompanionCandidateBlocks.Subtitle;
            if (CompanionSubtitleConflict(search.rescue, padded, search.reserveGuide, search.guideBounds)) blocks |= CompanionCandidateBlocks.Guide;
            // In rescue mode the target and health-bar tests are skipped, while the subtitle and
            // guide tests receive the rescue flag themselves.
            if (!search.rescue && DetailedTargetAvoidanceEnabled && TargetLabelConflictWithTrace(candidate, ref search)) blocks |= CompanionCandidateBlocks.Target;
            if (!search.rescue && EnemyHealthBarAvoidanceEnabled && OverlapsEnemyHealthBars(candidate, null, 8f)) blocks |= CompanionCandidateBlocks.HealthBar;
            return blocks;
        }

        bool CompanionCandidateClear(Vector2 point, ref CompanionEndpointCandidate search)
        {
            // Snapshot geometry is used when either the fixed-HUD snapshot or the origin snapshot
            // is requested.
            bool overlapFixedHud = search.snapshotFixedHud || search.originSnapshotRequested;
            // Captures the candidate geometry once per search. The flag lives in the ref record,
            // so later queries in the same search reuse it.
            if (overlapFixedHud && !search.candidateGeometryCaptured) { search.candidateGeometry = new CompanionCandidateGeometry(search.size); search.candidateGeometryCaptured = true; }
            Rect panel = overlapFixedHud ? search.candidateGeometry.Panel(point) : new Rect(point - search.size * .5f - Vector2.one * 4f, search.size + Vector2.one * 8f);
            // When tracing, the snapshot rectangle is compared bit for bit with the plain padded
            // arithmetic, and every difference is counted as a mismatch.
            if (overlapFixedHud && (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture))
            {
                search.candidatePanelQueries++;
                var original = new Rect(point - search.size * .5f - Vector2.one * 4f, search.size + Vector2.one * 8f);
                if (!DevelopmentRouteBoundsBitsEqual(panel, original)) search.candidateGeometryMismatches++;
            }
            // The placed-status test runs first and returns early. Candidates rejected here while
            // only the origin snapshot is requested are counted as deferred.
            if (PlacedStatusConflictWithTrace(panel, ref search)) { if (search.originSnapshotRequested && !search.snapshotFixedHud) search.originDeferredCandidates++; return false; }
            Rect reserved = overlapFixedHud ? search.candidateGeometry.Reserved(point) : new Rect(point - search.size * .5f - Vector2.one * 8f, search.size + Vector2.one * 16f);
            if (overlapFixedHud && (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture))
            {
                search.candidateReservedQueries++;
                var original = new Rect(point - search.size * .5f - Vector2.one * 8f, search.size + Vector2.one * 16f);
                if (!DevelopmentRouteBoundsBitsEqual(reserved, original)) search.candidateGeometryMismatches++;
            }
            // The short-circuit order decides which of the WithTrace helpers run, and so which
            // trace counters advance. Reordering these tests changes those counts even though the
            // result is unchanged.
            return !(FixedHudConflictWithTrace(panel, ref search)
                || CompanionSubtitleConflict(search.rescue, reserved, search.reserveSubtitle, search.subtitleBounds)
                || CompanionSubtitleConflict(search.rescue, reserved, search.reserveGuide, search.guideBounds)
                || (!search.rescue && DetailedTargetAvoidanceEnabled && TargetLabelConflictWithTrace(panel, ref search))
                || (!search.rescue && EnemyHealthBarAvoidanceEnabled && OverlapsEnemyHealthBars(panel, null, 8f)));
        }

        // Closure records of the development fixtures and of the companion placement search
        // whose helpers are above. Each holds what its helpers read and write.
        private struct OriginCheckCount { public int checks; }
        private struct OriginFineReselectionCheckCount { public int checks; }
        private struct OriginEdgeCheckCount { public int checks; }
        private struct OriginFineRejectCount { public int checks; }
        /// <summary>
        /// half is the half-extent of the committed label, and reservation is the area it must stay
        /// out of.
        /// </summary>
        private struct OriginFineCommitCandidate { public Vector2 half; public Rect reservation; }
        private struct FirstSafeRouteFixture
        {
            public AscentWorldUi ui;
            public RectTransform safe;
            public Text label;
            public CompanionStatusLeader leader;
            public GameObject actor;
            public bool enabled;
        }
        private struct FirstSafeRouteCase { public Vector2 size; }
        /// <summary>
        /// checks and cases number the checks and samples. When render is set, parity failures are
        /// recorded instead of thrown.
        /// </summary>
        private struct FirstSafeRouteAttempt { public int checks, cases; public bool failed, allPassed, render; }
        private struct FirstSafeRouteProbe { public string kind; }
        private struct FirstSafeRouteLane { public int lane; }
        private struct FirstSafeRouteTraceContext { public float horizontal; }
        private struct FirstSafeCheckContext { public int checks; }
        private struct FreshRefineCheckContext { public int checks; }
        private struct FreshTextEndpointClearance { public Vector2 size; }
        private struct FreshTextClearRectangle { public Rect obstacle; }
        private struct FreshFixedEndpointClearance { public Vector2 size; }
        /// <summary>
        /// half offsets the minimum corner of the endpoint rectangle, while left and right are the
        /// two areas it must miss.
        /// </summary>
        private struct FreshFixedClearRectangle { public Vector2 half; public Rect left, right; }
        private struct FreshDiagonalCornerCheck { public int checks; }
        /// <summary>
        /// The obstacle is tested with guide padding, and checks counts side-escape checks on the
        /// same record.
        /// </summary>
        private struct FreshGuideEndpointClearance { public Vector2 size; public Rect obstacle; public int checks; }
        private struct OriginLeaderEndpointContext { public Rect rect; public int checks; }
        private struct OriginHistoryDecoderProbe { public int checks; }
        private struct OriginHistoryTrace { public CompanionLaneHistory previous; }
        /// <summary>
        /// unit divides measured text sizes into layout units, and safeWidth bounds the width
        /// through TargetLabelWidth.
        /// </summary>
        private struct ValidCompanionTextGeometry { public string copy; public float unit, safeWidth; }
        private struct ValidCompanionTextPlacementContext { public Rect available; }
        private struct BackdropCheckPolicy { public int checks; }
        private struct TargetLabelObstacleProbe { public Rect rect; }
        private struct CompanionEndpointGuardRequest
        {
            /// <summary>
            /// Each preserve flag turns on one endpoint test. When a flag is off, every candidate
            /// passes that test.
            /// </summary>
            public bool preserveTextEndpoints, preserveFixedEndpoints, preserveGuideEndpoints, preserveHealthBarEndpoints;
            /// <summary>
            /// Each counter counts candidates rejected by its matching test.
            /// </summary>
            public int textEndpointRejected, fixedEndpointRejected, guideEndpointRejected, healthBarEndpointRejected;
        }
        private struct CompanionFreshGuardRequest
        {
            public bool preserveFreshTextEndpoints, preserveFreshFixedEndpoints, preserveFreshGuideEndpoints, preserveFreshHealthBarEndpoints;
            public int freshTextEndpointRejected, freshFixedEndpointRejected, freshGuideEndpointRejected, freshHealthBarEndpointRejected;
        }
        /// <summary>
        /// The state of one companion status placement that its clearance queries share: the
        /// label and its geometry, the reservations, the lazily captured snapshots and the trace
        /// counters, and the history and decision being built.
        /// </summary>
        private struct CompanionEndpointCandidate
        {
            /// <summary>
            /// The label keys companionPlacementDecisions and is matched against
            /// companionStatusLabels to find its actor.
            /// </summary>
            public Text label;
            public Transform actor;
            public Camera camera;
            public Vector2 size, origin;
            public Rect bounds;
            public bool rescue, reserveSubtitle, reserveGuide;
            public Rect subtitleBounds, guideBounds;
            /// <summary>
            /// snapshotFixedHud gates the fixed-HUD and target trace rows. Either this flag or
            /// originSnapshotRequested switches clearance to the captured geometry.
            /// </summary>
            public bool snapshotFixedHud, originSnapshotRequested, originSnapshotStarted, freshSnapshotSearch;
            /// <summary>
            /// Queries against Calculations gives the number of recalculations avoided, which the
            /// trace reports.
            /// </summary>
            public CompanionEndpointEnvelopeSnapshot endpointSnapshot;
            /// <summary>
            /// Once set, candidateGeometry is reused for the rest of the search.
            /// </summary>
            public bool candidateGeometryCaptured;
            public CompanionCandidateGeometry candidateGeometry;
            public bool targetCaptured, targetActive;
            public Rect targetBounds;
            /// <summary>
            /// originDeferredCandidates counts placed-status rejections made while only the origin
            /// snapshot is requested.
            /// </summary>
            public int snapshotCornerReads, originDeferredCandidates;
            public int fixedHudQueries, fixedHudMismatches, legacyCornerReads;
            public int targetQueries, targetMismatches, targetSnapshotReads, targetLegacyReads;
            public int placedStatusQueries, placedStatusReads, placedStatusOriginalReads, placedStatusMismatches;
            public int endpointSnapshotMismatches;
            /// <summary>
            /// These count snapshot panel and reserved queries, along with their bitwise
            /// differences from the plain arithmetic.
            /// </summary>
            public int candidatePanelQueries, candidateReservedQueries, candidateGeometryMismatches;
            /// <summary>
            /// previous is meaningful only when hasHistory is set. current supplies the lane,
            /// horizontal and vertical values used for the decision.
            /// </summary>
            public CompanionLaneHistory current, previous;
            /// <summary>
            /// decisionRequested turns on actor lookup and decision storage. placed and remember
            /// together give the remembered value that the origin follow trace reports.
            /// </summary>
            public bool hasHistory, decisionRequested, placed, remember;
            public CompanionPlacementDecision decision;
            /// <summary>
            /// These record whether the followed placement was still clear under the current
            /// reservations, as reported by the follow traces.
            /// </summary>
            public bool mergedFollowCurrentClear, originFollowCurrentClear;
        }
    }
}
