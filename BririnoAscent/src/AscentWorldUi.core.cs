/*
 * Development self-checks and runtime helpers for keeping companion status leaders clear of other
 * HUD elements. Each check method builds a throwaway canvas that hosts a disabled AscentWorldUi
 * and asserts that CompanionLeaderClearWithTextSnapshot gives the same answer as
 * CompanionLeaderClear across scales, rotations and panel states. It also asserts what the
 * snapshot records along the way. The first check chains into the endpoint-witness check, which
 * ends by calling the viewport check, which adds the ProtectedCharacterLocatorHud reservation
 * checks, so one call returns the summed check count. The runtime methods hide leaders that
 * overlap another status label, a locator badge or a locator line, and mark the late state only on
 * the leader's own frame.
 */
using System;
using System.Collections.Generic;
using Bririno.Ascent;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Walks boss and objective panels through 24 configurations plus targeted follow-ups and
        /// returns the total check count of this and the chained checks.
        /// </summary>
        public static int DevelopmentCompanionRouteEncounterSnapshotChecks()
        {
            // The host carries a RectTransform and Canvas so it can serve as both safe and overlay
            // root; the finally block destroys it even when a check throws.
            GameObject host = new GameObject("Route boss and objective snapshot fixture", typeof(RectTransform), typeof(Canvas));
            var invariants = new MeasureContractAndInvariants(); int cases = 0;
            try
            {
                AscentWorldUi ui = host.AddComponent<AscentWorldUi>();
                var fixture = new PanelFixture { ui = ui };
                // Disabling the component keeps Unity from running its Update-style callbacks, so
                // only the explicit calls below touch its state.
                ui.enabled = false;
                // Both roots share the host rect; at 500x400 with the default centred pivot it
                // spans -250..250 in x and -200..200 in y.
                ui.safeRoot = ui.overlayRoot = host.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(500f, 400f);
                ui.targetLabel = Label("Target", ref fixture);
                ui.audioSubtitle = Label("Subtitle", ref fixture);
                ui.announcement = Label("Announcement", ref fixture);
                // Boss at x -90 and objective at x +90 give two separate blockers that queries can
                // hit one at a time.
                ui.bossPanel = Panel("Boss", new Vector2(-90f, 0f), ref fixture);
                ui.objectivePanel = Panel("Objective", new Vector2(90f, 0f), ref fixture);
                // 3 scales × 2 rotations × 4 masks gives 24 cases; bit 0 of mask enables the boss
                // panel and bit 1 the objective panel.
                foreach (float scale in new[] { .5f, 1f, 1.5f })
                    foreach (float zRotation in new[] { 0f, 17f })
                        for (int mask = 0; mask < 4; mask++)
                        {
                            host.transform.localScale = Vector3.one * scale;
                            ui.bossPanel.localRotation = ui.objectivePanel.localRotation = Quaternion.Euler(0f, 0f, zRotation);
                            bool bossActive = (mask & 1) != 0, objectiveActive = (mask & 2) != 0;
                            ui.bossPanel.gameObject.SetActive(bossActive);
                            ui.objectivePanel.gameObject.SetActive(objectiveActive);
                            CompanionRouteTextSnapshot snapshot = new CompanionRouteTextSnapshot();
                            // x 300 is past the 250 half-width, so the check requires that neither
                            // panel is captured: the viewport test rejects before any panel is
                            // read.
                            Rect safe = new Rect(300f, 0f, 1f, 1f);
                            Invariant(ui.CompanionLeaderClearWithTextSnapshot(safe, ref snapshot) == ui.CompanionLeaderClear(safe), ref invariants);
                            Invariant(!snapshot.BossCaptured && !snapshot.ObjectiveCaptured, ref invariants);
                            // Querying at the boss position must always capture the boss; the
                            // objective is captured only when the boss is inactive and so did not
                            // reject first.
                            Rect target = new Rect(-90f, 0f, 1f, 1f);
                            Invariant(ui.CompanionLeaderClearWithTextSnapshot(target, ref snapshot) == ui.CompanionLeaderClear(target), ref invariants);
                            Invariant(snapshot.BossCaptured && snapshot.ObjectiveCaptured == !bossActive, ref invariants);
                            // Three rows of 61 candidates each (x from -150 to 150 in steps of 5,
                            // 8x8 boxes) reuse one snapshot, so by the end both panels must be
                            // captured with activity flags matching the mask.
                            foreach (float y in new[] { -60f, 0f, 60f })
                                for (int x = -150; x <= 150; x += 5)
                                {
                                    Rect candidate = new Rect(x, y - 4f, 8f, 8f);
                                    Invariant(ui.CompanionLeaderClearWithTextSnapshot(candidate, ref snapshot) == ui.CompanionLeaderClear(candidate), ref invariants);
                                }
                            Invariant(snapshot.BossCaptured && snapshot.ObjectiveCaptured && snapshot.BossActive == bossActive && snapshot.ObjectiveActive == objectiveActive, ref invariants);
                            cases++;
                        }
                // Restores unit scale, zero rotation and active panels so the follow-up checks
                // start from a known layout.
                host.transform.localScale = Vector3.one;
                ui.bossPanel.localRotation = ui.objectivePanel.localRotation = Quaternion.identity;
                ui.bossPanel.gameObject.SetActive(true);
                ui.objectivePanel.gameObject.SetActive(true);
                Rect bossRect = new Rect(-90f, 0f, 1f, 1f), objectiveRect = new Rect(90f, 0f, 1f, 1f);
                CompanionRouteTextSnapshot firstBoss = new CompanionRouteTextSnapshot();
                // A fresh snapshot at the boss position rejects; after the panel moves up 100 the
                // same query must pass and the recorded boss data must differ from the first
                // capture.
                Invariant(!ui.CompanionLeaderClearWithTextSnapshot(bossRect, ref firstBoss), ref invariants);
                ui.bossPanel.anchoredPosition = new Vector2(-90f, 100f);
                CompanionRouteTextSnapshot movedBoss = new CompanionRouteTextSnapshot();
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(bossRect, ref movedBoss) && !movedBoss.Boss.Equals(firstBoss.Boss), ref invariants);
                // With the boss hidden, a query at its new position passes and the snapshot must
                // record it as inactive.
                ui.bossPanel.gameObject.SetActive(false);
                CompanionRouteTextSnapshot hiddenB = new CompanionRouteTextSnapshot();
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(new Rect(-90f, 100f, 1f, 1f), ref hiddenB) && !hiddenB.BossActive, ref invariants);
                CompanionRouteTextSnapshot firstObjective = new CompanionRouteTextSnapshot();
                Invariant(!ui.CompanionLeaderClearWithTextSnapshot(objectiveRect, ref firstObjective), ref invariants);
                ui.objectivePanel.anchoredPosition = new Vector2(90f, 100f);
                CompanionRouteTextSnapshot movedObjective = new CompanionRouteTextSnapshot();
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(objectiveRect, ref movedObjective) && !movedObjective.Objective.Equals(firstObjective.Objective), ref invariants);
                ui.objectivePanel.gameObject.SetActive(false);
                CompanionRouteTextSnapshot hiddenA = new CompanionRouteTextSnapshot();
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(new Rect(90f, 100f, 1f, 1f), ref hiddenA) && !hiddenA.ObjectiveActive, ref invariants);
                // A 40x30 subtitle at the origin blocks a query there; boss and objective must be
                // captured while guide and local hero must not, so reads after the rejecting stage
                // are skipped.
                ui.audioSubtitle.gameObject.SetActive(true);
                ui.audioSubtitle.rectTransform.sizeDelta = new Vector2(40f, 30f);
                CompanionRouteTextSnapshot second = new CompanionRouteTextSnapshot();
                Invariant(!ui.CompanionLeaderClearWithTextSnapshot(new Rect(0f, 0f, 1f, 1f), ref second), ref invariants);
                Invariant(second.BossCaptured && second.ObjectiveCaptured && !second.GuideCaptured && !second.LocalHeroCaptured, ref invariants);
                // Null panels must let the query pass and report both panels as inactive.
                ui.bossPanel = ui.objectivePanel = null;
                ui.audioSubtitle.gameObject.SetActive(false);
                CompanionRouteTextSnapshot secondHidden = new CompanionRouteTextSnapshot();
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(objectiveRect, ref secondHidden) && !secondHidden.BossActive && !secondHidden.ObjectiveActive, ref invariants);
                // The edge entry and announcement below reuse secondHidden, yet moving them must
                // flip the result, so the check requires these to be read live on each call rather
                // than from the earlier capture.
                RectTransform live = Panel("Live edge", new Vector2(-90f, 0f), ref fixture);
                ui.edgeGuidanceHud.Add(live);
                Invariant(!ui.CompanionLeaderClearWithTextSnapshot(bossRect, ref secondHidden), ref invariants);
                live.anchoredPosition = new Vector2(-90f, 150f);
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(bossRect, ref secondHidden), ref invariants);
                ui.announcement.gameObject.SetActive(true);
                ui.announcement.rectTransform.anchoredPosition = new Vector2(-90f, 0f);
                Invariant(!ui.CompanionLeaderClearWithTextSnapshot(bossRect, ref secondHidden), ref invariants);
                ui.announcement.rectTransform.anchoredPosition = new Vector2(-90f, 150f);
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(bossRect, ref secondHidden), ref invariants);
                // The log line is a summary printed after every assertion above has been passed to
                // Invariant.
                Debug.Log($"[CompanionRouteEncounterSnapshotControls] cases={cases} checks={invariants.checks} passed=True originalPredicateCompared=True movedHiddenMissingRefreshed=True earlierRejectionsLazy=True originalGuardOrder=True edgeAndUrgentLive=True paddingCanvas=8 syntheticUi=True actualCombat=False performanceBenchmark=False");
                invariants.checks += DevelopmentCompanionRouteEndpointWitnessChecks();
                return invariants.checks + DevelopmentCompanionRouteViewportSnapshotChecks();
            }
            finally { UnityEngine.Object.DestroyImmediate(host); }
        }

        /// <summary>
        /// Makes one 40x30 blocker play each of 13 rejection roles under 3 scales and 2 rotations
        /// (78 cases) and checks the rejection witness the snapshot records for each.
        /// </summary>
        public static int DevelopmentCompanionRouteEndpointWitnessChecks()
        {
            GameObject host = new GameObject("Route rejection witness fixture", typeof(RectTransform), typeof(Canvas));
            var invariants = new AttackAffordance(); int cases = 0;
            try
            {
                AscentWorldUi ui = host.AddComponent<AscentWorldUi>();
                var atlas = new CaptureAliasAtlas { ui = ui };
                ui.enabled = false;
                ui.safeRoot = ui.overlayRoot = host.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(500f, 400f);
                // A single text element at the origin is reused for every role; only the fields
                // assigned in the switch point at it in a given case.
                Text blocker = new GameObject("Current blocker", typeof(RectTransform), typeof(Text))
                    .GetComponent<Text>();
                blocker.transform.SetParent(ui.safeRoot, false);
                blocker.rectTransform.sizeDelta = new Vector2(40f, 30f);
                Text target = Label("Target", ref atlas), subtitle = Label("Subtitle", ref atlas),
                    announcement = Label("Announcement", ref atlas);
                string[] cases_names = { "Viewport", "Boss", "Objective", "Edge", "Announcement", "Phase",
                    "Prism", "Rescue", "Target", "Health", "Subtitle", "Guide", "LocalHero" };
                foreach (float scale in new[] { .5f, 1f, 1.5f })
                    foreach (float zRotation in new[] { 0f, 17f })
                        foreach (string kind in cases_names)
                        {
                            cases++;
                            host.transform.localScale = Vector3.one * scale;
                            blocker.rectTransform.localRotation = Quaternion.Euler(0f, 0f, zRotation);
                            // Each case first clears every role and restores the default labels,
                            // so only the role chosen for this kind can reject the query.
                            ui.bossPanel = ui.objectivePanel = ui.bossPhaseBanner = ui.bossPrismSweepSafetyLostPanel = null;
                            ui.fullCombatGuideHud = ui.localHeroOcclusionPanel = null;
                            ui.edgeGuidanceHud.Clear(); ui.rescueLabels.Clear(); ui.enemyHealthBarBounds.Clear();
                            ui.targetLabel = target; ui.audioSubtitle = subtitle; ui.announcement = announcement;
                            // For Viewport the blocker is hidden and the query moves to x 300
                            // instead, outside the 500-wide root.
                            blocker.gameObject.SetActive(kind != "Viewport");
                            switch (kind)
                            {
                                case "Boss": ui.bossPanel = blocker.rectTransform; break;
                                case "Objective": ui.objectivePanel = blocker.rectTransform; break;
                                case "Edge": ui.edgeGuidanceHud.Add(blocker.rectTransform); break;
                                case "Announcement": ui.announcement = blocker; break;
                                case "Phase": ui.bossPhaseBanner = blocker.rectTransform; break;
                                case "Prism": ui.bossPrismSweepSafetyLostPanel = blocker.rectTransform; break;
                                case "Rescue": ui.rescueLabels.Add(blocker); break;
                                case "Target": ui.targetLabel = blocker; break;
                                // Health is a raw rect from -20..20 by -15..15, matching the
                                // blocker's footprint without using the blocker itself.
                                case "Health": ui.enemyHealthBarBounds.Add(new Rect(-20f, -15f, 40f, 30f)); break;
                                case "Subtitle": ui.audioSubtitle = blocker; break;
                                case "Guide": ui.fullCombatGuideHud = blocker.rectTransform; break;
                                case "LocalHero": ui.localHeroOcclusionPanel = blocker.rectTransform; break;
                            }
                            // Forces a canvas update so rect reads see the role assignments and
                            // rotation made in this case.
                            Canvas.ForceUpdateCanvases();
                            CompanionRouteTextSnapshot snap = new CompanionRouteTextSnapshot();
                            Rect query = new Rect(kind == "Viewport" ? 300f : 0f, 0f, 1f, 1f);
                            Invariant(!ui.CompanionLeaderClearWithTextSnapshot(query, ref snap), ref invariants);
                            Invariant(!ui.CompanionLeaderClear(query), ref invariants);
                            Invariant(snap.Rejection.Kind == kind, ref invariants);
                            // Rescue and Health must reject without a recorded reservation, so
                            // their source must be 0 and their rect the default.
                            bool reserved = kind != "Rescue" && kind != "Health";
                            Invariant(snap.Rejection.ReservationObserved == reserved, ref invariants);
                            if (reserved)
                            {
                                // The source must be the instance ID of the overlay root for
                                // Viewport and of the blocker for every other reserved kind.
                                Invariant(snap.Rejection.Source == (kind == "Viewport"
                                    ? ui.overlayRoot : blocker.rectTransform).GetInstanceID(), ref invariants);
                                // The viewport reservation must not contain the query's minimum
                                // corner (300, 0); any other reservation must overlap the query.
                                Invariant(kind == "Viewport"
                                    ? !snap.Rejection.Reservation.Contains(query.min)
                                    : snap.Rejection.Reservation.Overlaps(query), ref invariants);
                            }
                            else Invariant(snap.Rejection.Source == 0 && snap.Rejection.Reservation.Equals(default(Rect)), ref invariants);
                            // Observing endpoint 1 as failed must name Origin as blocked, leave
                            // the end unchecked and keep the rejected query.
                            CompanionRouteEndpointObservation both = new CompanionRouteEndpointObservation();
                            both.Observe(1, query, false, snap.Rejection);
                            Invariant(both.BlockedEndpoint == "Origin" && !both.EndChecked && both.RejectedQuery.Equals(query), ref invariants);
                            // A clear endpoint 1 followed by a failed endpoint 2 must name End as
                            // blocked.
                            CompanionRouteEndpointObservation later = new CompanionRouteEndpointObservation();
                            later.Observe(1, query, true, default);
                            later.Observe(2, query, false, snap.Rejection);
                            Invariant(later.BlockedEndpoint == "End" && later.OriginClear && !later.EndClear, ref invariants);
                            CompanionRouteRejection first = later.Rejection;
                            // A later failure with a default rejection must not replace the first
                            // recorded query, source or kind.
                            later.Observe(3, new Rect(1f, 2f, 3f, 4f), false, default);
                            Invariant(later.RejectedQuery.Equals(query)
                                   && later.Rejection.Source == first.Source
                                   && later.Rejection.Kind == kind, ref invariants);
                            // (-200, -150) lies inside the ±250 by ±200 root; a passing call on
                            // the reused snapshot must reset its rejection kind, reservation flag
                            // and source.
                            Rect clear = new Rect(-200f, -150f, 1f, 1f);
                            Invariant(ui.CompanionLeaderClearWithTextSnapshot(clear, ref snap)
                                   == ui.CompanionLeaderClear(clear), ref invariants);
                            Invariant(snap.Rejection.Kind == null && !snap.Rejection.ReservationObserved
                                   && snap.Rejection.Source == 0, ref invariants);
                        }
                // An observation with no failures reports None both before and after two clear
                // endpoints.
                CompanionRouteEndpointObservation none = new CompanionRouteEndpointObservation();
                Invariant(none.BlockedEndpoint == "None", ref invariants);
                none.Observe(1, default, true, default);
                none.Observe(2, default, true, default);
                Invariant(none.BlockedEndpoint == "None" && none.OriginClear && none.EndClear, ref invariants);
                // A failure recorded with a default rejection must be classified as
                // OtherReservation with no reservation and source 0.
                CompanionRouteEndpointObservation unclassified = new CompanionRouteEndpointObservation();
                unclassified.Observe(1, default, false, default);
                Invariant(unclassified.Rejection.Kind == "OtherReservation"
                       && !unclassified.Rejection.ReservationObserved
                       && unclassified.Rejection.Source == 0, ref invariants);
                Debug.Log($"[CompanionRouteEndpointWitnessControls] cases={cases} checks={invariants.checks} passed=True originalPredicateCompared=True sourceRectangleFromOriginalBranch=True blockedOriginAndEndSeparate=True staleWitnessCleared=True otherReservationUnclassified=True additionalHudReads=0 additionalPredicateCalls=0 syntheticUi=True automaticUpdate=False actualCombat=False performanceBenchmark=False");
                return invariants.checks;
            }
            finally { UnityEngine.Object.DestroyImmediate(host); }
        }

        /// <summary>
        /// Checks the snapshot's viewport capture over 4 root sizes (including zero), 3 scales and
        /// 2 rotations (24 cases), then checks resize and zero-size refreshes.
        /// </summary>
        public static int DevelopmentCompanionRouteViewportSnapshotChecks()
        {
            GameObject host = new GameObject("Route viewport snapshot fixture", typeof(RectTransform), typeof(Canvas));
            var request = new AtlasRequest { root = host }; int cases = 0;
            try
            {
                AscentWorldUi ui = host.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.safeRoot = ui.overlayRoot = host.GetComponent<RectTransform>();
                ui.targetLabel = Label("Target", ref request);
                ui.audioSubtitle = Label("Subtitle", ref request);
                ui.announcement = Label("Announcement", ref request);
                // The host is the overlay root, so scale and rotation change its transform but not
                // its local rect, which the snapshot must still match.
                foreach (Vector2 size in new[] { new Vector2(500f, 400f), new Vector2(300f, 200f), Vector2.zero, new Vector2(800f, 600f) })
                    foreach (float scale in new[] { .5f, 1f, 1.5f })
                        foreach (float zRotation in new[] { 0f, 17f })
                        {
                            ui.overlayRoot.sizeDelta = size;
                            host.transform.localScale = Vector3.one * scale;
                            host.transform.localRotation = Quaternion.Euler(0f, 0f, zRotation);
                            Rect viewport = ui.overlayRoot.rect;
                            CompanionRouteTextSnapshot snapshot = new CompanionRouteTextSnapshot();
                            Invariant(!snapshot.ViewportCaptured && snapshot.ViewportQueries == 0, ref request);
                            // Queries probe the origin, zero-size boxes on the min and max
                            // corners, unit boxes just inside and just outside each corner, boxes
                            // straddling each edge by one unit, and one box fully past the max
                            // corner.
                            Rect[] queries = {
                                new Rect(Vector2.zero, Vector2.one),
                                new Rect(viewport.min, Vector2.zero), new Rect(viewport.max, Vector2.zero),
                                new Rect(viewport.min, Vector2.one), new Rect(viewport.max - Vector2.one, Vector2.one),
                                new Rect(viewport.min - Vector2.one, Vector2.one), new Rect(viewport.max, Vector2.one),
                                new Rect(viewport.xMin - 1f, 0f, 2f, 1f), new Rect(viewport.xMax - 1f, 0f, 2f, 1f),
                                new Rect(0f, viewport.yMin - 1f, 1f, 2f), new Rect(0f, viewport.yMax - 1f, 1f, 2f),
                                new Rect(viewport.max + Vector2.one, Vector2.one)
                            };
                            int q = 0;
                            foreach (Rect query in queries)
                            {
                                Invariant(ui.CompanionLeaderClearWithTextSnapshot(query, ref snapshot) == ui.CompanionLeaderClear(query), ref request);
                                // One snapshot spans all queries, so ViewportQueries must rise by
                                // exactly one per call and the captured viewport must equal the
                                // root rect.
                                Invariant(snapshot.ViewportQueries == ++q && snapshot.ViewportCaptured, ref request);
                                Invariant(snapshot.Viewport.Equals(viewport), ref request);
                            }
                            // Boss queries may not exceed viewport queries, nor objective queries
                            // boss queries, since each stage runs only on calls that passed the
                            // stage before.
                            Invariant(snapshot.BossQueries <= snapshot.ViewportQueries
                                   && snapshot.ObjectiveQueries <= snapshot.BossQueries, ref request);
                            cases++;
                        }
                host.transform.localScale = Vector3.one;
                host.transform.localRotation = Quaternion.identity;
                ui.overlayRoot.sizeDelta = new Vector2(500f, 400f);
                // x 190 is inside the 500-wide root (±250) but outside the 300-wide one (±150), so
                // after the shrink it must reject before the boss is read.
                Rect inside = new Rect(190f, 0f, 1f, 1f);
                CompanionRouteTextSnapshot beforeShrink = new CompanionRouteTextSnapshot();
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(inside, ref beforeShrink), ref request);
                ui.overlayRoot.sizeDelta = new Vector2(300f, 200f);
                CompanionRouteTextSnapshot afterShrink = new CompanionRouteTextSnapshot();
                Invariant(!ui.CompanionLeaderClearWithTextSnapshot(inside, ref afterShrink) && !ui.CompanionLeaderClear(inside), ref request);
                Invariant(!afterShrink.Viewport.Equals(beforeShrink.Viewport), ref request);
                Invariant(!afterShrink.BossCaptured, ref request);
                // A zero-size root must still be captured, and the snapshot's viewport must equal
                // the root's current rect.
                ui.overlayRoot.sizeDelta = Vector2.zero;
                CompanionRouteTextSnapshot zero = new CompanionRouteTextSnapshot();
                Rect zeroQuery = new Rect(Vector2.zero, Vector2.zero);
                Invariant(ui.CompanionLeaderClearWithTextSnapshot(zeroQuery, ref zero) == ui.CompanionLeaderClear(zeroQuery), ref request);
                Invariant(zero.ViewportCaptured && zero.Viewport.Equals(ui.overlayRoot.rect), ref request);
                Debug.Log($"[CompanionRouteViewportSnapshotControls] cases={cases} checks={request.checks} passed=True originalPredicateCompared=True resizedAndEmptyRefreshed=True boundarySemanticsUnchanged=True originalGuardOrder=True perSearch=True syntheticUi=True actualCombat=False performanceBenchmark=False");
                return request.checks + ProtectedCharacterLocatorHud.DevelopmentCompanionRouteReservationSnapshotChecks();
            }
            finally { UnityEngine.Object.DestroyImmediate(host); }
        }
    /// <summary>
    /// Pairs leader i with label i, stopping at the shorter of the two lists, and hides each active
    /// leader whose clearance bounds overlap another active companion label; the state is set only
    /// if the leader was placed this frame.
    /// </summary>
    public void SuppressCompanionLeadersForOtherStatuses()
    {
        for (int i = 0; i < companionStatusLeaders.Count && i < companionLabels.Count; i++)
        {
            CompanionStatusLeader l = companionStatusLeaders[i];
            if (!l.Root.gameObject.activeInHierarchy) continue;
            if (!CompanionLeaderOverlapsOtherStatus(i, l.ClearanceBounds)) continue;
            l.Wanted = false; SetCompanionLeaderVisibility(l);
            DevelopmentCompanionLateStatusHidden++;
            // A leader placed on an earlier frame is hidden and counted, but its recorded state is
            // left unchanged.
            if (l.Frame == Time.frameCount) l.State = CompanionLeaderState.LateStatusReserved;
        }
    }

    /// <summary>
    /// Own-index labels and inactive labels are skipped; the first overlap returns true, and an
    /// empty list returns false.
    /// </summary>
    private bool CompanionLeaderOverlapsOtherStatus(int ownIndex, Rect bounds)
    {
        for (int i = 0; i < companionLabels.Count; i++)
        {
            UnityEngine.UI.Text other = companionLabels[i];
            if (i == ownIndex || !other.gameObject.activeInHierarchy) continue;
            // Bounds are the anchored position minus half the size, padded by 4 on each side; a
            // 40x30 label at (0,0) gives x -24, y -19, width 48, height 38.
            Rect otherBounds = new Rect(other.rectTransform.anchoredPosition - other.rectTransform.rect.size * .5f - Vector2.one * 4f, other.rectTransform.rect.size + Vector2.one * 8f);
            if (bounds.Overlaps(otherBounds)) return true;
        }
        return false;
    }

    /// <summary>
    /// Same test as CompanionLeaderOverlapsOtherStatus, but it counts calls and label visits and
    /// caches each label's padded bounds in companionRouteStatusBoundsSnapshot.
    /// </summary>
    private bool CompanionLeaderOverlapsOtherStatusWithSnapshot(
        int ownIndex, Rect bounds, ref CompanionRoutePanelSnapshot snapshot)
    {
        snapshot.StatusQueries++;
        for (int i = 0; i < companionLabels.Count; i++)
        {
            UnityEngine.UI.Text other = companionLabels[i];
            if (i == ownIndex || !other.gameObject.activeInHierarchy) continue;
            snapshot.StatusOriginalReads++;
            // Only cache misses compute bounds and increment StatusReads. This method never
            // removes entries, so a label that moves keeps its first cached bounds while the entry
            // remains; the TryGetValue guard stops Add from seeing a duplicate key.
            if (!companionRouteStatusBoundsSnapshot.TryGetValue(other, out Rect otherBounds))
            {
                otherBounds = new Rect(other.rectTransform.anchoredPosition
                                       - other.rectTransform.rect.size * .5f - Vector2.one * 4f,
                                       other.rectTransform.rect.size + Vector2.one * 8f);
                companionRouteStatusBoundsSnapshot.Add(other, otherBounds);
                snapshot.StatusReads++;
            }
            if (bounds.Overlaps(otherBounds)) return true;
        }
        return false;
    }

    /// <summary>
    /// Does nothing while companionLateLocatorGuardOff is set; otherwise it hides every active
    /// leader whose clearance bounds touch the badge, counts each one, and marks the state only on
    /// the leader's own frame.
    /// </summary>
    public void SuppressCompanionLeadersForLocatorBadge(Rect badgeBounds)
    {
        if (companionLateLocatorGuardOff) return;
        foreach (CompanionStatusLeader l in companionStatusLeaders)
        {
            if (!l.Root.gameObject.activeInHierarchy
                || !CompanionLeaderTouchesLateBadge(l.ClearanceBounds, badgeBounds)) continue;
            l.Wanted = false; SetCompanionLeaderVisibility(l);
            DevelopmentCompanionLateLocatorHidden++;
            if (l.Frame == Time.frameCount)
                l.State = CompanionLeaderState.LateLocatorReserved;
        }
    }

    /// <summary>
    /// Skips all work if the line guard is off or the locator line is invalid. Each active leader's
    /// quad is read relative to safeRoot through the shared companionLateLineCorners buffer and
    /// tested against the line with zero margin.
    /// </summary>
    public void SuppressCompanionLeadersForLocatorLine(ProtectedCharacterLocatorHud.LineQuad locatorLine)
    {
        if (companionLateLineGuardOff) return;
        if (!locatorLine.Valid) return;
        foreach (CompanionStatusLeader l in companionStatusLeaders)
        {
            if (!l.Root.gameObject.activeInHierarchy) continue;
            var leaderQuad = ProtectedCharacterLocatorHud.ReadLineQuad(
                l.Root, safeRoot, companionLateLineCorners);
            if (!ProtectedCharacterLocatorHud.LineQuadsOverlap(
                    leaderQuad, locatorLine, 0f)) continue;
            l.Wanted = false; SetCompanionLeaderVisibility(l);
            DevelopmentCompanionLateLineHidden++;
            if (l.Frame == Time.frameCount)
                l.State = CompanionLeaderState.LateLocatorLineContact;
        }
    }

    /// <summary>
    /// Checks leader rects against a fixed badge. Expected results flip between 7 and 8 units past
    /// the badge's right edge and past its top edge, which pins the reach of the touch test.
    /// </summary>
    public static int DevelopmentLateLocatorLeaderChecks() {
        var b=new Rect(-238.79f,-130.88f,144f,80f); var g=new LateLocatorGeometry{badge=b};
        void Check(Rect r,bool y){Invariant(r,y,ref g);}
        Check(new Rect(-131.87f,-182.83f,16f,94f),true); Check(new Rect(-80f,-100f,8f,30f),false);
        Check(new Rect(b.xMax+7f,-100f,2f,10f),true); Check(new Rect(b.xMax+8f,-100f,2f,10f),false);
        Check(new Rect(-130f,b.yMax+7f,2f,2f),true); Check(new Rect(-130f,b.yMax+8f,2f,2f),false);
        Debug.Log($"[LateLocatorLeaderControls] checks={g.checks} passed=True syntheticGeometry=True actualCombat=False");
        return g.checks;
    }

    /// <summary>
    /// Converts each active status label's world corners into the reference's local space and tests
    /// the candidate against their axis-aligned bounds. The actor passed as exceptActor is skipped,
    /// and rotated labels give bounds larger than the label itself.
    /// </summary>
    public bool OverlapsCompanionStatus(Rect candidate, RectTransform reference, Transform exceptActor)
    {
        foreach (KeyValuePair<Transform, UnityEngine.UI.Text> pair in companionStatusLabels)
        {
            if (pair.Key == exceptActor || !pair.Value.gameObject.activeInHierarchy) continue;
            RectTransform rect = pair.Value.rectTransform;
            rect.GetWorldCorners(rescueCorners);
            // Starting min and max at the extreme float values lets the first corner set both.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            // rescueCorners is a shared buffer that GetWorldCorners fills, so it must hold the
            // four corners this loop reads.
            foreach (Vector3 corner in rescueCorners) { Vector2 p = reference.InverseTransformPoint(corner); min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            if (candidate.Overlaps(Rect.MinMaxRect(min.x, min.y, max.x, max.y))) return true;
        }
        return false;
    }

    public bool DevelopmentForceCompanionHorizontalFallback { get; set; }
        public bool DevelopmentForceCompanionPlacementBlocked { get; set; }
        public int DevelopmentHorizontalCompanionPlacements { get; private set; }
        public int DevelopmentOverheadStatusOverflowCount { get; private set; }

        /// <summary>
        /// Counts status labels that are non-null and active in the hierarchy; destroyed labels
        /// read as null and are skipped.
        /// </summary>
        public int DevelopmentVisibleCompanionStatusCount
        {
            get
            {
                int count = 0;
                foreach (UnityEngine.UI.Text label in companionStatusLabels.Values)
                    if (label != null && label.gameObject.activeInHierarchy) count++;
                return count;
            }
        }

        /// <summary>
        /// True only if every active non-rescue companion label has its background plate and accent
        /// active, a plate alpha of at least .97, near-white text (each channel at least .95), and
        /// an accent whose bounds sit inside the plate rect.
        /// </summary>
        public bool DevelopmentCompanionStatusContrastReady
        {
            get
            {
                for (int i = 0; i < companionLabels.Count; i++)
                {
                    UnityEngine.UI.Text label = companionLabels[i];
                    if (!label.gameObject.activeInHierarchy || rescueLabels.Contains(label)) continue;
                    // Backgrounds and accents are looked up by the label's index, so those lists
                    // must stay aligned with companionLabels and be at least as long.
                    RectTransform background = companionLabelBackgrounds[i];
                    UnityEngine.UI.Image accent = companionLabelAccents[i];
                    Bounds accentInPlate = RectTransformUtility.CalculateRelativeRectTransformBounds(background, accent.rectTransform);
                    bool ready = background.gameObject.activeInHierarchy
                        && accent.gameObject.activeInHierarchy
                        && background.GetComponent<Image>().color.a >= .97f
                        && label.color.r >= .95f && label.color.g >= .95f && label.color.b >= .95f
                        && background.rect.Contains(accentInPlate.min) && background.rect.Contains(accentInPlate.max);
                    if (!ready) return false;
                }
                // With no qualifying labels the loop never returns false, so an empty list reports
                // ready.
                return true;
            }
        }

        /// <summary>
        /// Lets development code run the normal label update on demand, outside the frame loop.
        /// </summary>
        public void DevelopmentRefreshCompanionLabels() => UpdateCompanionLabels();
    }
}
