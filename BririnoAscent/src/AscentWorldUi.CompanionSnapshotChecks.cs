/*
 * Runs development self-checks for companion label placement, with the geometry and snapshot
 * helpers that those checks exercise. Each check builds fixtures, either plain values or throwaway
 * Canvas objects, and runs a cached or snapshot path beside a direct per-candidate path on the
 * same inputs. It tallies agreements in a fixture, logs one summary line and returns the check
 * count. Instance state is shared with placement: placedCompanionLabels feeds
 * placedCompanionBoundsSnapshot lazily, and companionFixedHudSnapshot is rebuilt by
 * CaptureCompanionFixedHudSnapshot. Both snapshots keep stale bounds until cleared or recaptured,
 * so each search must reset them before querying.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Checks CompanionCandidateGeometry against inline formulas: the panel is the candidate
        /// grown by 4 per side, and the reserved rect is grown by 8 per side. The inputs cross
        /// eight base sizes, four scales and ten centers, including signed zero, NaN, infinities
        /// and overflow. Bounds and overlap answers with three fixed rects must agree, and a
        /// geometry built from a slightly larger size must report the new size. Returns the number
        /// of checks recorded.
        /// </summary>
        public static int DevelopmentCompanionCandidateGeometryChecks()
        {
            int cases = 0;
            // Passed by ref to every helper so all tallies accumulate in this one local;
            // boundsCompared and checks are read at the end.
            var fixture = new ReservationGeometryChecks();
            // Edge sizes: zero, negative, signed zero, float.MaxValue (which overflows to infinity
            // once divided by 0.5 or 0.6666667) and float.Epsilon.
            Vector2[] baseSizes = {
                new Vector2(200f, 44f),
                new Vector2(180f, 40f),
                new Vector2(360f, 52f),
                Vector2.zero,
                new Vector2(-16f, -8f),
                new Vector2(-0f, 0f),
                new Vector2(float.MaxValue, float.MaxValue),
                new Vector2(float.Epsilon, float.Epsilon)
            };
            // NaN and infinite centers make the expected rects non-finite, so the geometry must
            // produce the same non-finite results as the inline formulas rather than clamping or
            // rejecting them.
            Vector2[] centers = {
                Vector2.zero,
                new Vector2(-173.125f, 80f),
                new Vector2(17.5f, -56f),
                new Vector2(-1000000f, 1000000f),
                new Vector2(-0f, 0f),
                new Vector2(float.Epsilon, -float.Epsilon),
                new Vector2(float.MaxValue, float.MinValue),
                new Vector2(float.NaN, 0f),
                new Vector2(float.PositiveInfinity, 0f),
                new Vector2(float.NegativeInfinity, 0f)
            };
            foreach (Vector2 baseSize in baseSizes)
            {
                // Dividing by these scales enlarges the size below 1 and shrinks it above 1.
                foreach (float scale in new[] { 0.5f, 0.6666667f, 1f, 1.5f })
                {
                    // Example: base (200,44) at scale 0.5 gives size (400,88); at scale 1.5 it
                    // gives about (133.3,29.3).
                    Vector2 size = baseSize / scale;
                    // One geometry serves all ten centers, so Panel and Reserved may depend only
                    // on the stored size and the center passed in.
                    CompanionCandidateGeometry geometry = new CompanionCandidateGeometry(size);
                    foreach (Vector2 center in centers)
                    {
                        cases++;
                        // Expected panel: the center minus half the size, then minus 4 more, with
                        // the size widened by 8. For size (400,88) at center zero this is position
                        // (-204,-48) and size (408,96).
                        Rect originalPanel = new Rect(
                            center - size * 0.5f - Vector2.one * 4f,
                            size + Vector2.one * 8f);
                        // Expected reserved rect uses the same steps with 8 instead of 4: position
                        // (-208,-52) and size (416,104) for the same example.
                        Rect originalReserved = new Rect(
                            center - size * 0.5f - Vector2.one * 8f,
                            size + Vector2.one * 16f);
                        CompareReservationBounds(geometry.Panel(center), originalPanel, ref fixture);
                        CompareReservationBounds(
                            geometry.Reserved(center),
                            originalReserved,
                            ref fixture);
                        // The probes are a thin strip, a rect with negative width and height, and
                        // a 20000-wide square enclosing most centers, so overlap answers must
                        // match even for inverted or enclosing rects.
                        foreach (Rect other in new[] {
                            new Rect(-108f, -30f, 16f, 60f),
                            new Rect(0f, 0f, -8f, -8f),
                            new Rect(-10000f, -10000f, 20000f, 20000f)
                        })
                        {
                            CheckReservationGeometry(geometry.Panel(center).Overlaps(other)
                                == originalPanel.Overlaps(other), ref fixture);
                            CheckReservationGeometry(geometry.Reserved(center).Overlaps(other)
                                == originalReserved.Overlaps(other), ref fixture);
                        }

                        // The x change of 0.0001 is absorbed by large sizes, while the y change of
                        // 0.125 shows up on ordinary ones; either way the new geometry must match
                        // formulas built from movedSize, not the earlier size.
                        Vector2 movedSize = size + new Vector2(0.0001f, 0.125f);
                        CompanionCandidateGeometry movedGeometry =
                            new CompanionCandidateGeometry(movedSize);
                        CompareReservationBounds(
                            movedGeometry.Panel(center),
                            new Rect(
                                center - movedSize * 0.5f - Vector2.one * 4f,
                                movedSize + Vector2.one * 8f),
                            ref fixture);
                        CompareReservationBounds(
                            movedGeometry.Reserved(center),
                            new Rect(
                                center - movedSize * 0.5f - Vector2.one * 8f,
                                movedSize + Vector2.one * 16f),
                            ref fixture);
                    }
                }
            }
            // 320 cases are 8 base sizes times 4 scales times 10 centers. Each case makes four
            // CompareReservationBounds calls (panel, reserved, moved panel, moved reserved), so 320 × 4 =
            // 1280 bound comparisons.
            CheckReservationGeometry(cases == 320 && fixture.boundsCompared == 1280, ref fixture);
            // Only cases, boundsCompared and checks vary in this line; the other key=value pairs
            // are fixed text.
            Debug.Log(string.Format(
                "[CompanionCandidateGeometryControls] cases={0} boundsCompared={1} checks={2} passed=True originalBoundsBitsCompared=True separateSubtractions=True movedPointAndSizeRefreshed=True signedZeroNonfiniteAndOverflow=True panelPadding=4 reservedPadding=8 reservationResultsCached=False geometryAcrossFrames=False historyGuardChanged=False syntheticGeometry=True actualCombat=False performanceBenchmark=False",
                cases, fixture.boundsCompared, fixture.checks));
            return fixture.checks;
        }
        /// <summary>
        /// Checks the endpoint envelope snapshot cache. It is keyed exactly on origin, point, size
        /// and scale: repeating identical inputs must reuse the stored calculation, while any input
        /// changed by even 1e-6 must recalculate. Each case crosses three scales with six points,
        /// compares every result with TryCompanionTextEndpointBounds through
        /// CompareEndpointSnapshot, and tracks the Queries and Calculations counters step by step.
        /// </summary>
        public static int DevelopmentCompanionEndpointSnapshotChecks()
        {
            var fixture = new EndpointSnapshotChecks();
            int cases = 0;
            foreach (float scale in new[] { 0.5f, 0.6666667f, 1.3333334f })
            {
                // With origin zero and a 200×44 label, (0,56), (0,-56) and (300,0) yield
                // endpoints. Zero and (0.000001,0) put the origin inside the padded label. For
                // (0,26) the origin sits exactly on the padded label's lower edge, which
                // Rect.Contains counts as inside, so these three yield false.
                foreach (Vector2 point in new[] {
                    Vector2.zero,
                    new Vector2(0f, 56f),
                    new Vector2(0f, -56f),
                    new Vector2(300f, 0f),
                    new Vector2(0f, 26f),
                    new Vector2(0.000001f, 0f)
                })
                {
                    Vector2 origin = Vector2.zero;
                    Vector2 size = new Vector2(200f, 44f);
                    // A new snapshot per case, so its counters start at zero and the traces below
                    // are exact.
                    CompanionEndpointEnvelopeSnapshot snapshot =
                        new CompanionEndpointEnvelopeSnapshot();
                    cases++;
                    // Each CompareEndpointSnapshot call is expected to add exactly one query, so
                    // after the first call there is one query and one calculation.
                    CompareEndpointSnapshot(
                        ref snapshot, origin, point, size, scale, ref fixture);
                    CheckEndpointSnapshot(snapshot.Queries == 1 && snapshot.Calculations == 1,
                        "first geometry missing", ref fixture);
                    // Identical inputs: queries rise to 2 while calculations stay at 1, proving
                    // the stored result is reused.
                    CompareEndpointSnapshot(
                        ref snapshot, origin, point, size, scale, ref fixture);
                    CheckEndpointSnapshot(snapshot.Queries == 2 && snapshot.Calculations == 1,
                        "same exact candidate not reused", ref fixture);
                    // The origin moves by 1e-6, so an exact-key cache must recalculate
                    // (calculations 2); a tolerance-based key would wrongly reuse the stored
                    // result.
                    CompareEndpointSnapshot(
                        ref snapshot,
                        origin + new Vector2(0.000001f, 0f), point, size, scale,
                        ref fixture);
                    CheckEndpointSnapshot(snapshot.Calculations == 2,
                        "approximate origin key reused", ref fixture);
                    Rect invalidation, unusedOther;
                    // Reading the baseline inputs again replaces the stored key (calculations 3),
                    // so the point change below is the only difference and must bring calculations
                    // to 4.
                    snapshot.Read(origin, point, size, scale, out invalidation, out unusedOther);
                    CompareEndpointSnapshot(
                        ref snapshot, origin, point + Vector2.up * 0.0001f, size, scale,
                        ref fixture);
                    CheckEndpointSnapshot(snapshot.Calculations == 4,
                        "changed endpoint key reused", ref fixture);
                    // Restores the baseline key again (calculations 5) before the size-only change
                    // brings the count to 6; the swapped out arguments are never read.
                    snapshot.Read(origin, point, size, scale, out unusedOther, out invalidation);
                    CompareEndpointSnapshot(
                        ref snapshot, origin, point,
                        size + Vector2.right * 0.0001f, scale, ref fixture);
                    CheckEndpointSnapshot(snapshot.Calculations == 6,
                        "changed size key reused", ref fixture);
                    // Baseline again (calculations 7), then the scale-only change must bring the
                    // count to 8.
                    snapshot.Read(origin, point, size, scale, out invalidation, out unusedOther);
                    CompareEndpointSnapshot(
                        ref snapshot, origin, point, size, scale + 0.000001f, ref fixture);
                    CheckEndpointSnapshot(snapshot.Calculations == 8,
                        "changed scale key reused", ref fixture);
                    // Replacing the snapshot must restart both counters, so nothing from the
                    // previous search carries over.
                    snapshot = new CompanionEndpointEnvelopeSnapshot();
                    CompareEndpointSnapshot(
                        ref snapshot, origin, point, size, scale, ref fixture);
                    CheckEndpointSnapshot(snapshot.Queries == 1 && snapshot.Calculations == 1,
                        "search state leaked", ref fixture);
                }
            }
            CompanionEndpointEnvelopeSnapshot invalid =
                new CompanionEndpointEnvelopeSnapshot();
            Rect invalidFrom, invalidTo;
            // The origin lies inside the padded label here, so this read stores a false result
            // under the point-zero key.
            invalid.Read(Vector2.zero, Vector2.zero, new Vector2(200f, 44f), 0.5f,
                out invalidFrom, out invalidTo);
            // A point 1e-6 away must not reuse that stored false result; calculations must reach
            // 2.
            CompareEndpointSnapshot(
                ref invalid, Vector2.zero, new Vector2(0.000001f, 0f),
                new Vector2(200f, 44f), 0.5f, ref fixture);
            CheckEndpointSnapshot(invalid.Calculations == 2,
                "approximate point key reused", ref fixture);
            // Confirms directly that a point at the origin has no endpoints, so the cached false
            // above reflects a real negative.
            CheckEndpointSnapshot(!TryCompanionTextEndpointBounds(Vector2.zero, Vector2.zero,
                new Vector2(200f, 44f), 0.5f, out invalidFrom, out invalidTo),
                "near panel false control absent", ref fixture);
            // 3 scales × 6 points = 18 cases.
            CheckEndpointSnapshot(cases == 18, "three-scale coverage missing", ref fixture);
            Debug.Log(string.Format(
                "[CompanionEndpointSnapshotControls] cases={0} checks={1} passed=True originalGeometryCompared=True exactKeys=True contextInvalidation=True falseResultReused=True perSearchReset=True valueType=True reservationsChanged=False historyGuardChanged=False automaticUpdate=False actualCombat=False performanceBenchmark=False",
                cases, fixture.checks));
            return fixture.checks;
        }
        /// <summary>
        /// Runs the snapshot-based endpoint gate beside a reference gate for every combination of
        /// four guard bits. The cases cross three scales, six points and sixteen masks. Per guard
        /// bit, both sides must give the same answer, the snapshot must count the expected queries,
        /// and one snapshot must calculate at most once per search. Totals must match the reference
        /// path's query and predicate counts.
        /// </summary>
        public static int DevelopmentCompanionEndpointPresenceChecks()
        {
            int cases = 0, queries = 0, calculations = 0;
            var presence = new EndpointPresenceChecks();
            // Counts how often each path passed its presence gate and went on to check guard
            // clearance; the totals must be equal.
            int predicateCalls = 0, originalPredicateCalls = 0;
            float[] scales = { 0.5f, 0.6666667f, 1.3333334f };
            for (int scaleIndex = 0; scaleIndex < scales.Length; scaleIndex++)
            {
                float scale = scales[scaleIndex];
                // These state values carry the current scale, point and geometry into the
                // reference helpers by ref.
                var scaleState = new EndpointScale { scale = scale };
                Vector2[] points = {
                    Vector2.zero, new Vector2(0f, 56f), new Vector2(0f, -56f),
                    new Vector2(300f, 0f), new Vector2(0f, 26f),
                    new Vector2(0.000001f, 0f)
                };
                for (int pointIndex = 0; pointIndex < points.Length; pointIndex++)
                {
                    Vector2 point = points[pointIndex];
                    var pointState = new EndpointPoint { point = point };
                    // Each of the four low bits of guardMask enables one guard; 0 through 15
                    // covers every subset.
                    for (int guardMask = 0; guardMask < 16; guardMask++)
                    {
                        Vector2 origin = Vector2.zero;
                        Vector2 size = new Vector2(200f, 44f);
                        var geometry = new EndpointGeometry { origin = origin, size = size };
                        // A fresh snapshot per mask models one search, so Calculations is 1 when
                        // any guard runs and 0 when none does.
                        CompanionEndpointEnvelopeSnapshot snapshot = new CompanionEndpointEnvelopeSnapshot();
                        int expectedQueries = 0;
                        bool anyAllowed = false;
                        for (int bit = 0; bit < 4; bit++)
                        {
                            bool allowed = (guardMask & (1 << bit)) != 0;
                            anyAllowed |= allowed;
                            // The reference path first asks whether endpoints exist at all and
                            // only then fetches them and tests clearance.
                            bool originalResult = allowed
                                && HasOriginalEndpointBounds(
                                    ref presence, ref scaleState, ref pointState, ref geometry);
                            if (originalResult)
                            {
                                originalPredicateCalls++;
                                originalResult = TryOriginalEndpointBounds(
                                        out Rect originalFrom, out Rect originalTo,
                                        ref presence, ref scaleState, ref pointState, ref geometry)
                                    && EndpointsClearOfGuardRect(originalFrom, originalTo, bit);
                            }
                            Rect ignoredFrom, ignoredTo;
                            // The snapshot path does the same in two reads: one for presence and a
                            // second, served from the stored result, for the rects.
                            bool optimizedResult = allowed && snapshot.Read(
                                origin, point, size, scale, out ignoredFrom, out ignoredTo);
                            // One query per allowed guard, plus one more when the presence read
                            // succeeded. For mask 5 (bits 0 and 2) with a point that has
                            // endpoints, this gives 4 queries and 1 calculation; with a point that
                            // has none, 2 queries.
                            if (allowed) expectedQueries++;
                            if (optimizedResult)
                            {
                                predicateCalls++;
                                expectedQueries++;
                                optimizedResult = snapshot.Read(
                                        origin, point, size, scale, out Rect optimizedFrom, out Rect optimizedTo)
                                    && EndpointsClearOfGuardRect(optimizedFrom, optimizedTo, bit);
                            }
                            CheckEndpointPresence(
                                optimizedResult == originalResult,
                                "baseline gate or current predicate differs", ref presence);
                        }
                        // Short-circuiting must hold: disallowed guards issue no reads, and a
                        // false presence result skips the second read.
                        CheckEndpointPresence(snapshot.Queries == expectedQueries,
                            "short-circuit geometry query count differs", ref presence);
                        CheckEndpointPresence(snapshot.Calculations == (anyAllowed ? 1 : 0),
                            "exact baseline envelope not shared", ref presence);
                        queries += snapshot.Queries;
                        calculations += snapshot.Calculations;
                        cases++;
                    }
                }
            }
            // Across all cases, the snapshot path must issue as many geometry queries as the
            // reference path and make the same number of clearance checks.
            CheckEndpointPresence(queries == presence.originalQueries && predicateCalls == originalPredicateCalls,
                "additional predicate or geometry queries", ref presence);
            // queries > calculations proves some reuse happened, and predicateCalls > 0 proves
            // some points had endpoints; 3 × 6 × 16 = 288.
            CheckEndpointPresence(queries > calculations && predicateCalls > 0 && cases == 288,
                "coverage missing", ref presence);
            Debug.Log(string.Format(
                "[CompanionEndpointPresenceControls] cases={0} checks={1} queries={2} calculations={3} avoided={4} originalQueries={5} predicateCalls={6} originalPredicateCalls={7} passed=True originalPresenceCompared=True allGuardMasks=True currentClearanceRechecked=True falseResultReused=True perSearchReset=True exactKey=True reservationsChanged=False historyGuardChanged=False automaticUpdate=False actualCombat=False performanceBenchmark=False",
                cases, presence.checks, queries, calculations, queries - calculations, presence.originalQueries,
                predicateCalls, originalPredicateCalls));
            return presence.checks;
        }
        /// <summary>
        /// Computes the two endpoint bounds for a companion text label centered at point: one
        /// around the origin and one around the leader end on the padded label. Returns false with
        /// default rects when the scale is not finite and positive, or when TryCompanionLeaderEnd
        /// finds no usable end.
        /// </summary>
        static bool TryCompanionTextEndpointBounds(
            Vector2 origin, Vector2 point, Vector2 size, float scale, out Rect from, out Rect to)
        {
            // Out rects are set to default first, so a false result always leaves both empty.
            from = to = default;
            // NaN, infinity, zero and negative scales are rejected before the leader test, which
            // is then never called for them.
            if (float.IsFinite(scale) == false || scale <= 0f
                || TryCompanionLeaderEnd(origin, new Rect(point - size * 0.5f, size), scale,
                    out Vector2 leaderEnd) == false)
                return false;
            // Widths grow as scale shrinks, then are clamped. At scale 0.5, segmentWidth is
            // ceil(4) = 4 and marginPixels is ceil(2) = 2, so margin = 2 + 2 + 4 = 8. At scale
            // 1.3333334, both ceilings give 2 and 1, so margin = 1 + 1 + 4 = 6.
            float segmentWidth = Mathf.Clamp(Mathf.Ceil(2f / scale), 2f, 5f);
            float marginPixels = Mathf.Clamp(Mathf.Ceil(1f / scale), 1f, 3f);
            float margin = segmentWidth * 0.5f + marginPixels + 4f;
            // Each bound is taken from a zero-length segment (the same point twice) padded by
            // margin.
            from = CompanionRouteSegmentBounds(origin, origin, margin);
            to = CompanionRouteSegmentBounds(leaderEnd, leaderEnd, margin);
            return true;
        }
        /// <summary>
        /// An inactive target never overlaps, whatever stale bounds are passed, so a hidden or
        /// missing target leaves candidates clear.
        /// </summary>
        static bool CompanionTargetSnapshotOverlaps(
            Rect candidate, bool active, Rect bounds)
        {
            return active && candidate.Overlaps(bounds);
        }
        /// <summary>
        /// Reports whether candidate overlaps any placed companion label and counts how many label
        /// rects were read from their RectTransforms. With reuse, bounds are read lazily in label
        /// order and appended to placedCompanionBoundsSnapshot, so entry i always belongs to label
        /// i and is reused by later candidates. The snapshot must be cleared whenever labels move,
        /// resize or change, or stale bounds are returned. Without reuse, every checked label is
        /// read again and the snapshot is left alone.
        /// </summary>
        bool CompanionPlacedStatusConflict(
            Rect candidate, bool reuse, out int reads)
        {
            reads = 0;
            // A label's active state is not consulted; active and inactive labels both count.
            for (int index = 0; index < placedCompanionLabels.Count; index++)
            {
                Rect bounds;
                // Cached entries only exist for indices already visited by an earlier candidate,
                // because the loop stops at the first overlap.
                if (reuse && index < placedCompanionBoundsSnapshot.Count)
                {
                    bounds = placedCompanionBoundsSnapshot[index];
                }
                else
                {
                    RectTransform rect = placedCompanionLabels[index].rectTransform;
                    Vector2 size = rect.rect.size;
                    // Bounds treat anchoredPosition as the center. A 100×40 label at (-160,0)
                    // spans x -210..-110 and y -20..20.
                    bounds = new Rect(rect.anchoredPosition - size * 0.5f, size);
                    reads++;
                    // Appending here keeps the snapshot in label order, because index equals the
                    // snapshot count whenever a reuse read happens.
                    if (reuse) placedCompanionBoundsSnapshot.Add(bounds);
                }
                // Returning on the first hit leaves later labels unread, so the snapshot fills
                // only as far as needed.
                if (candidate.Overlaps(bounds)) return true;
            }
            return false;
        }
        /// <summary>
        /// Rebuilds the fixed HUD obstacle list once per search from the boss, objective, edge
        /// guidance, announcement, phase banner and prism safety panels. The checks expect inactive
        /// objects to be left out.
        /// </summary>
        void CaptureCompanionFixedHudSnapshot()
        {
            // Clearing first drops bounds of HUD that has since moved or hidden.
            companionFixedHudSnapshot.Clear();
            AddFixedHudSnapshotRect(bossPanel);
            AddFixedHudSnapshotRect(objectivePanel);
            foreach (RectTransform hud in edgeGuidanceHud) AddFixedHudSnapshotRect(hud);
            AddFixedHudSnapshotRect(announcement?.rectTransform);
            AddFixedHudSnapshotRect(bossPhaseBanner);
            AddFixedHudSnapshotRect(bossPrismSweepSafetyLostPanel);
        }
        /// <summary>
        /// Overlap test against the captured list only; results match the live HUD only until
        /// something moves, so capture again before the next search.
        /// </summary>
        bool CompanionFixedHudSnapshotOverlaps(Rect candidate)
        {
            foreach (Rect hud in companionFixedHudSnapshot)
                if (candidate.Overlaps(hud)) return true;
            return false;
        }
        /// <summary>
        /// Checks CompanionPlacedStatusConflict on three synthetic 100×40 labels at x -160, 0 and
        /// 160. The snapshot and per-candidate modes must agree over a grid of candidates, each
        /// label must be read exactly once per search in snapshot mode, and stale snapshots must
        /// change results until cleared. Resized and empty label lists are also covered.
        /// </summary>
        public static int DevelopmentCompanionPlacedStatusSnapshotChecks()
        {
            var fixture = new PlacedStatusSnapshotChecks();
            int contexts = 0;
            // A throwaway canvas holds the fixture; the finally block destroys it even when a
            // check throws.
            GameObject canvas = new GameObject(
                "Placed status snapshot fixture",
                typeof(RectTransform), typeof(Canvas));
            try
            {
                AscentWorldUi ui = canvas.AddComponent<AscentWorldUi>();
                // Disabled so the component's own update logic does not run while the fixture
                // drives it.
                ui.enabled = false;
                Text[] statuses = new Text[3];
                for (int index = 0; index < statuses.Length; index++)
                {
                    statuses[index] = new GameObject(
                        "Status " + index,
                        typeof(RectTransform), typeof(Text))
                        .GetComponent<Text>();
                    statuses[index].transform.SetParent(canvas.transform, false);
                    statuses[index].rectTransform.sizeDelta =
                        new Vector2(100f, 40f);
                    statuses[index].rectTransform.anchoredPosition =
                        new Vector2((index - 1) * 160f, 0f);
                }
                // 3 canvas scales × 3 label counts × 2 activity states = 18 contexts, each
                // starting from cleared label and snapshot lists.
                foreach (float scale in new[] { 0.5f, 1f, 1.5f })
                foreach (int activeCount in new[] { 1, 2, 3 })
                foreach (bool empty in new[] { false, true })
                {
                    canvas.GetComponent<Canvas>().scaleFactor = scale;
                    ui.placedCompanionLabels.Clear();
                    ui.placedCompanionBoundsSnapshot.Clear();
                    for (int index = 0; index < activeCount; index++)
                    {
                        // Labels are all inactive when empty is false and all active when it is
                        // true; since activity is ignored, the results must not change.
                        statuses[index].gameObject.SetActive(empty);
                        ui.placedCompanionLabels.Add(statuses[index]);
                    }
                    // This rect sits inside the first label (x -210..-110), so the search stops
                    // after one read with one snapshot entry.
                    Rect first = new Rect(-161f, -1f, 2f, 2f);
                    CheckPlacedStatusSnapshot(ui.CompanionPlacedStatusConflict(first, true,
                        out int firstReads)
                        && firstReads == 1
                        && ui.placedCompanionBoundsSnapshot.Count == 1,
                        ref fixture);
                    int snapshotReads = firstReads;
                    int perCandidateReads = 0;
                    // A 27 × 5 grid of 1×1 candidates spanning all three labels and the gaps
                    // between them.
                    for (int x = -260; x <= 260; x += 20)
                    for (int y = -40; y <= 40; y += 20)
                    {
                        Rect candidate = new Rect(x, y, 1f, 1f);
                        bool snapshotResult = ui.CompanionPlacedStatusConflict(
                            candidate, true, out int reads);
                        bool perCandidateResult = ui.CompanionPlacedStatusConflict(
                            candidate, false, out int independent);
                        snapshotReads += reads;
                        perCandidateReads += independent;
                        CheckPlacedStatusSnapshot(snapshotResult == perCandidateResult, ref fixture);
                    }
                    // Lazy filling must read each active label exactly once over the whole search.
                    CheckPlacedStatusSnapshot(snapshotReads == activeCount
                        && ui.placedCompanionBoundsSnapshot.Count == activeCount,
                        ref fixture);
                    CheckPlacedStatusSnapshot(
                        perCandidateReads > snapshotReads, ref fixture);
                    contexts++;
                }
                // Label 0 moves to y 300 without clearing the snapshot. The cached bounds still
                // report a hit at (-161,-1), while a fresh read correctly reports none.
                statuses[0].rectTransform.anchoredPosition += Vector2.up * 300f;
                Rect invalidation = new Rect(-161f, -1f, 2f, 2f);
                CheckPlacedStatusSnapshot(ui.CompanionPlacedStatusConflict(invalidation, true, out _)
                    && ui.CompanionPlacedStatusConflict(invalidation, false, out _) == false,
                    ref fixture);
                // After clearing, the next snapshot read sees the moved label and the hit
                // disappears.
                ui.placedCompanionBoundsSnapshot.Clear();
                CheckPlacedStatusSnapshot(ui.CompanionPlacedStatusConflict(invalidation, true, out _) == false,
                    ref fixture);
                // Resized to 200×60 at (-160,300), the label spans x -260..-60. The probe at x
                // -100 now hits, where the old width (x -210..-110) would have missed.
                statuses[0].rectTransform.sizeDelta = new Vector2(200f, 60f);
                ui.placedCompanionBoundsSnapshot.Clear();
                CheckPlacedStatusSnapshot(ui.CompanionPlacedStatusConflict(
                    new Rect(-100f, 300f, 1f, 1f), true, out _), ref fixture);
                // With no labels the search returns false after zero reads.
                ui.placedCompanionLabels.Clear();
                ui.placedCompanionBoundsSnapshot.Clear();
                CheckPlacedStatusSnapshot(ui.CompanionPlacedStatusConflict(invalidation, true, out int emptyReads) == false
                    && emptyReads == 0, ref fixture);
                Debug.Log(string.Format(
                    "[CompanionPlacedStatusSnapshotControls] cases={0} checks={1} passed=True originalPredicateCompared=True lazyOrder=True movedResizedEmptyRefreshed=True activationPolicyChanged=False perSearch=True reservationsChanged=False historyGuardChanged=False syntheticUi=True actualCombat=False performanceBenchmark=False",
                    contexts, fixture.checks));
                return fixture.checks;
            }
            finally { DestroyImmediate(canvas); }
        }
        /// <summary>
        /// Checks that one padded target-label rect, taken once per search through TryHudRect with
        /// padding 8, gives the same overlap answers as OverlapsTargetLabel for every candidate.
        /// The contexts cross canvas scale, target rotation, and parent and target activity. It
        /// then confirms that the next search sees a moved, hidden or null target.
        /// </summary>
        public static int DevelopmentCompanionTargetSnapshotChecks()
        {
            var fixture = new TargetSnapshotChecks();
            int contexts = 0;
            GameObject canvas = new GameObject(
                "Companion target snapshot fixture",
                typeof(RectTransform), typeof(Canvas));
            try
            {
                AscentWorldUi ui = canvas.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                // safeRoot is set up as a 1920×1080 RectTransform before TryHudRect is called.
                ui.safeRoot = canvas.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                // The separate parent lets parent activity be varied on its own, so an inactive
                // ancestor must hide the target too.
                GameObject parent = new GameObject(
                    "target parent", typeof(RectTransform));
                parent.transform.SetParent(canvas.transform, false);
                GameObject targetObject = new GameObject(
                    "target", typeof(RectTransform), typeof(Text));
                targetObject.transform.SetParent(parent.transform, false);
                ui.targetLabel = targetObject.GetComponent<Text>();
                RectTransform target = ui.targetLabel.rectTransform;
                target.sizeDelta = new Vector2(130f, 64f);
                target.anchoredPosition = new Vector2(105f, 25f);
                // 3 scales × 2 angles × 2 parent states × 2 target states = 24 contexts.
                foreach (float scale in new[] { 0.5f, 1f, 1.5f })
                foreach (float angle in new[] { 0f, 13f })
                foreach (bool parentActive in new[] { false, true })
                foreach (bool targetActive in new[] { false, true })
                {
                    canvas.transform.localScale = Vector3.one * scale;
                    target.localRotation = Quaternion.Euler(0f, 0f, angle);
                    parent.SetActive(parentActive);
                    targetObject.SetActive(targetActive);
                    // One TryHudRect call per context stands for the per-search snapshot; it must
                    // succeed only when both the parent and the target are active.
                    bool expectedActive = ui.TryHudRect(
                        target, out Rect expectedBounds, 8f);
                    CheckTargetSnapshot(expectedActive == (parentActive && targetActive),
                        "active hierarchy only", ref fixture);
                    // A 25 × 13 grid of 47×31 candidates around the target at (105,25).
                    for (int x = -250; x <= 350; x += 25)
                    for (int y = -120; y <= 120; y += 20)
                    {
                        Rect candidate = new Rect(x, y, 47f, 31f);
                        CheckTargetSnapshot(CompanionTargetSnapshotOverlaps(
                            candidate, expectedActive, expectedBounds)
                            == ui.OverlapsTargetLabel(candidate),
                            "original padded reservation match", ref fixture);
                    }
                    // Rect.Overlaps uses strict comparisons, so a rect starting exactly at xMax
                    // touches without overlapping, while one starting 0.01 inside overlaps.
                    if (expectedActive)
                    {
                        CheckTargetSnapshot(!CompanionTargetSnapshotOverlaps(
                            new Rect(expectedBounds.xMax, expectedBounds.yMin, 20f, 20f),
                            true, expectedBounds), "touching edge stays clear", ref fixture);
                        CheckTargetSnapshot(CompanionTargetSnapshotOverlaps(
                            new Rect(expectedBounds.xMax - 0.01f,
                                expectedBounds.yMin, 20f, 20f), true, expectedBounds),
                            "overlapping edge stays blocked", ref fixture);
                    }
                    contexts++;
                }
                ui.TryHudRect(target, out Rect originalBounds, 8f);
                // Moving the target 350 units up must give new bounds disjoint from the old ones.
                target.anchoredPosition += Vector2.up * 350f;
                ui.TryHudRect(target, out Rect refreshed, 8f);
                CheckTargetSnapshot(refreshed != originalBounds
                    && CompanionTargetSnapshotOverlaps(originalBounds, true, refreshed) == false,
                    "next search refreshes moved target", ref fixture);
                targetObject.SetActive(false);
                // Once hidden, TryHudRect fails, and the inactive flag keeps the old bounds from
                // blocking anything.
                bool hiddenAccepted = ui.TryHudRect(target, out Rect refreshedMissing, 8f);
                CheckTargetSnapshot(hiddenAccepted == false
                    && CompanionTargetSnapshotOverlaps(originalBounds, hiddenAccepted, refreshedMissing) == false,
                    "next search drops hidden target", ref fixture);
                // With no target label, a null RectTransform is passed; the check expects
                // TryHudRect to refuse it and the overlap to stay clear.
                ui.targetLabel = null;
                bool missingAccepted =
                    ui.TryHudRect(ui.targetLabel?.rectTransform, out Rect missing, 8f);
                CheckTargetSnapshot(missingAccepted == false
                    && CompanionTargetSnapshotOverlaps(originalBounds, missingAccepted, missing) == false,
                    "absent target stays clear", ref fixture);
                Debug.Log(string.Format(
                    "[CompanionTargetSnapshotControls] cases={0} checks={1} passed=True syntheticUi=True actualCombat=False unchangedPadding=8 perSearch=True performanceBenchmark=False",
                    contexts, fixture.checks));
                return fixture.checks;
            }
            finally { DestroyImmediate(canvas); }
        }
        /// <summary>
        /// Checks that the captured fixed HUD list answers the same as the per-candidate
        /// CompanionLabelOverlapsFixedHud, across scale, edge-HUD rotation and boss panel activity.
        /// After moving or hiding the edge HUD, recapturing must replace or drop its bounds.
        /// </summary>
        public static int DevelopmentCompanionFixedHudSnapshotChecks()
        {
            int contexts = 0;
            GameObject root = new GameObject(
                "Companion HUD snapshot fixture",
                typeof(RectTransform), typeof(Canvas));
            var fixture = new HudSnapshotFixture { root = root };
            try
            {
                AscentWorldUi ui = root.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.safeRoot = root.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                // Six panels are made in the same way, differing only in name and the offset
                // argument.
                ui.bossPanel = CreateHudSnapshotPanel("boss", -340f, ref fixture);
                ui.objectivePanel = CreateHudSnapshotPanel("objective", -180f, ref fixture);
                // The announcement is a Text added onto its panel object, because the HUD code
                // reaches it through announcement.rectTransform.
                ui.announcement = CreateHudSnapshotPanel("announcement", -20f, ref fixture)
                    .gameObject.AddComponent<Text>();
                ui.bossPhaseBanner = CreateHudSnapshotPanel("phase", 140f, ref fixture);
                ui.bossPrismSweepSafetyLostPanel =
                    CreateHudSnapshotPanel("prism", 300f, ref fixture);
                RectTransform edge =
                    CreateHudSnapshotPanel("edge", 460f, ref fixture);
                ui.edgeGuidanceHud.Add(edge);
                // 3 scales × 2 angles × 2 boss states = 12 contexts.
                foreach (float scale in new[] { 0.5f, 1f, 1.5f })
                foreach (float angle in new[] { 0f, 13f })
                foreach (bool bossActive in new[] { false, true })
                {
                    root.transform.localScale = Vector3.one * scale;
                    edge.localRotation = Quaternion.Euler(0f, 0f, angle);
                    ui.bossPanel.gameObject.SetActive(bossActive);
                    ui.CaptureCompanionFixedHudSnapshot();
                    // Six obstacles when the boss panel is active, five when it is hidden, so
                    // inactive HUD must not be captured.
                    CheckHudSnapshot(ui.companionFixedHudSnapshot.Count
                        == (bossActive ? 6 : 5), "active obstacles only", ref fixture);
                    for (int x = -650; x <= 650; x += 50)
                    for (int y = -120; y <= 120; y += 40)
                    {
                        Rect candidate = new Rect(x, y, 47f, 31f);
                        // A 27 × 7 grid of 47×31 candidates spanning the panel row.
                        CheckHudSnapshot(ui.CompanionFixedHudSnapshotOverlaps(candidate)
                            == ui.CompanionLabelOverlapsFixedHud(candidate),
                            "original padded reservation match", ref fixture);
                    }
                    contexts++;
                }
                // Bounds before and after a 350-unit move: the recapture must hold only the new
                // rect.
                ui.TryHudRect(edge, out Rect originalBounds, 8f);
                edge.anchoredPosition += Vector2.up * 350f;
                ui.CaptureCompanionFixedHudSnapshot();
                ui.TryHudRect(edge, out Rect refreshedBounds, 8f);
                CheckHudSnapshot(refreshedBounds != originalBounds
                    && ui.companionFixedHudSnapshot.Contains(refreshedBounds)
                    && ui.companionFixedHudSnapshot.Contains(originalBounds) == false,
                    "next search refreshes moved HUD", ref fixture);
                // The last loop context left the boss active, so the count drops from 6 to 5 once
                // the edge HUD is hidden.
                edge.gameObject.SetActive(false);
                ui.CaptureCompanionFixedHudSnapshot();
                CheckHudSnapshot(ui.companionFixedHudSnapshot.Count == 5,
                    "next search drops hidden HUD", ref fixture);
                Debug.Log(string.Format(
                    "[CompanionFixedHudSnapshotControls] cases={0} checks={1} passed=True syntheticUi=True actualCombat=False unchangedPadding=8 perSearch=True performanceBenchmark=False",
                    contexts, fixture.checks));
                return fixture.checks;
            }
            finally { DestroyImmediate(root); }
        }
        /// <summary>
        /// Per-candidate fixed HUD test that the snapshot is compared against. It checks the
        /// encounter panels, then each edge guidance rect padded by 8, then the announcement, phase
        /// banner and prism panel through CandidateOverlapsHudRoot, stopping at the first hit.
        /// </summary>
        bool CompanionLabelOverlapsFixedHud(Rect candidate)
        {
            if (OverlapsEncounterPanel(candidate)) return true;
            foreach (RectTransform hud in edgeGuidanceHud)
                if (TryHudRect(hud, out Rect hudRect, 8f)
                    && candidate.Overlaps(hudRect)) return true;
            var query = new HudCandidateQuery { candidate = candidate };
            return CandidateOverlapsHudRoot(announcement.rectTransform, ref query)
                || CandidateOverlapsHudRoot(bossPhaseBanner, ref query)
                || CandidateOverlapsHudRoot(bossPrismSweepSafetyLostPanel, ref query);
        }
        /// <summary>
        /// Finds where a leader from origin meets the label padded by 4 per side: the nearest point
        /// of that padded rect. It succeeds only when the origin lies outside the padded rect and
        /// the leader, multiplied by scale, is at least 8 long.
        /// </summary>
        static bool TryCompanionLeaderEnd(
            Vector2 origin, Rect label, float scale, out Vector2 end)
        {
            // Example: a 200×44 label centered at (0,56) pads to x -104..104 and y 30..82.
            Rect avoided = Rect.MinMaxRect(
                label.xMin - 4f, label.yMin - 4f,
                label.xMax + 4f, label.yMax + 4f);
            // Clamping each axis into the padded rect gives its nearest point. From origin zero
            // this is (0,30).
            end = new Vector2(
                Mathf.Clamp(origin.x, avoided.xMin, avoided.xMax),
                Mathf.Clamp(origin.y, avoided.yMin, avoided.yMax));
            // Squared lengths avoid a square root. For (0,30) at scale 0.5: 900 × 0.25 = 225 ≥ 64,
            // so it succeeds. Because Rect.Contains includes the min edges, an origin lying on the
            // padded rect's bottom or left edge counts as inside and fails.
            return avoided.Contains(origin) == false
                && (end - origin).sqrMagnitude * scale * scale >= 8f * 8f;
        }
        /// <summary>
        /// These three entry points share one routine and differ only in its two flags: neither
        /// set, only the first set, or only the second set.
        /// </summary>
        public static int DevelopmentCompanionFixedEndpointChecks()
            => DevelopmentCompanionOptionalEndpointChecks(false, false);
        public static int DevelopmentCompanionGuideEndpointChecks()
            => DevelopmentCompanionOptionalEndpointChecks(true, false);
        public static int DevelopmentCompanionHealthBarEndpointChecks()
            => DevelopmentCompanionOptionalEndpointChecks(false, true);
    }
}
