/*
 * Tests companion label placements against HUD obstacles, either through cached "snapshot" data or
 * by computing each query directly, and in trace mode runs both paths and counts reads and
 * disagreements on the CompanionEndpointCandidate passed by ref. The endpoint helpers turn a point
 * into from/to rects and test them against the target label, subtitles, the guide, the fixed HUD
 * and enemy health bars, and the log helpers print those results. The remaining static helpers
 * serve development fixtures. Each Check helper increments a counter on its ref struct and throws
 * InvalidOperationException on the first false condition, and the Create helpers build UI objects
 * under a fixture root or safeRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent {
public sealed partial class AscentWorldUi : MonoBehaviour {
/// <summary>
/// Uses the cheap non-snapshot query until the candidate has a fixed HUD snapshot or has requested
/// an origin snapshot, then passes true to read the snapshot. When a trace flag is set, the same
/// rect is also queried with false, and both read counts are added to the candidate. A differing
/// answer bumps placedStatusMismatches, but the snapshot answer is always the one returned.
/// </summary>
private bool PlacedStatusConflictWithTrace(Rect candidate, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud && !placement.originSnapshotRequested) return CompanionPlacedStatusConflict(candidate, false, out _); bool read = CompanionPlacedStatusConflict(candidate, true, out int reads); if (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture) { bool original = CompanionPlacedStatusConflict(candidate, false, out int originalReads); placement.placedStatusQueries++; placement.placedStatusReads += reads; placement.placedStatusOriginalReads += originalReads; if (read != original) placement.placedStatusMismatches++; } return read; }
/// <summary>
/// Captures the fixed HUD snapshot lazily, only on the first call after an origin snapshot was
/// requested. companionFixedHudCornerReads is a running counter, so the before/after difference
/// gives the reads that capture cost. Setting snapshotFixedHud here also switches the
/// placed-status, target-label and endpoint helpers on this candidate to their snapshot paths for
/// every later call. In trace mode, the legacy overlap is recomputed to count its corner reads and
/// any disagreement.
/// </summary>
private bool FixedHudConflictWithTrace(Rect candidate, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud && placement.originSnapshotRequested) { int before = companionFixedHudCornerReads; CaptureCompanionFixedHudSnapshot(); placement.snapshotFixedHud = true; placement.snapshotCornerReads += companionFixedHudCornerReads - before; placement.originSnapshotStarted = true; } if (!placement.snapshotFixedHud) return CompanionLabelOverlapsFixedHud(candidate); bool read = CompanionFixedHudSnapshotOverlaps(candidate); if (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture) { placement.fixedHudQueries++; int old = companionFixedHudCornerReads; bool original = CompanionLabelOverlapsFixedHud(candidate); placement.legacyCornerReads += companionFixedHudCornerReads - old; if (read != original) placement.fixedHudMismatches++; } return read; }
/// <summary>
/// The target label rect, padded by 8, is read at most once per candidate, guarded by
/// targetCaptured. Later calls reuse targetActive and targetBounds even if the label moves.
/// targetSnapshotReads is assigned rather than added because the capture happens only once. Trace
/// mode compares against OverlapsTargetLabel and counts its corner reads separately in
/// targetLegacyReads.
/// </summary>
private bool TargetLabelConflictWithTrace(Rect candidate, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud) return OverlapsTargetLabel(candidate); if (!placement.targetCaptured) { int before = companionFixedHudCornerReads; placement.targetActive = TryHudRect(targetLabel?.rectTransform, out placement.targetBounds, 8f); placement.targetCaptured = true; placement.targetSnapshotReads = companionFixedHudCornerReads - before; } bool read = CompanionTargetSnapshotOverlaps(candidate, placement.targetActive, placement.targetBounds); if (companionTargetSnapshotTrace || developmentOriginSnapshotFixture) { placement.targetQueries++; int old = companionFixedHudCornerReads; bool original = OverlapsTargetLabel(candidate); placement.targetLegacyReads += companionFixedHudCornerReads - old; if (read != original) placement.targetMismatches++; } return read; }
/// <summary>
/// In snapshot mode the bounds come from placement.endpointSnapshot, and in trace mode they are
/// recomputed directly. Any difference in the presence flag or in either rect counts one mismatch.
/// Rect.Equals compares the components exactly, so even a tiny float drift between the two paths is
/// counted.
/// </summary>
private bool TryEndpointBoundsWithTrace(Vector2 point, out Rect from, out Rect to, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud) return TryCompanionTextEndpointBounds(placement.origin, point, placement.size, EncounterCanvasScale, out from, out to); bool read = placement.endpointSnapshot.Read(placement.origin, point, placement.size, EncounterCanvasScale, out from, out to); if (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture) { bool original = TryCompanionTextEndpointBounds(placement.origin, point, placement.size, EncounterCanvasScale, out Rect expectedFrom, out Rect expectedTo); if (read != original || !from.Equals(expectedFrom) || !to.Equals(expectedTo)) placement.endpointSnapshotMismatches++; } return read; }
/// <summary>
/// When no endpoint bounds exist, the point counts as clear. The &amp;&amp; chain stops at the
/// first conflict, so later trace queries and counters for that point are skipped. For example, if
/// the from rect hits the target label, the to rect and both subtitle checks are never evaluated.
/// </summary>
private bool EndpointClearOfTargetAndSubtitle(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !TargetLabelConflictWithTrace(from, ref placement) && !TargetLabelConflictWithTrace(to, ref placement) && !CompanionSubtitleConflict(placement.rescue, from, placement.reserveSubtitle, placement.subtitleBounds) && !CompanionSubtitleConflict(placement.rescue, to, placement.reserveSubtitle, placement.subtitleBounds); }
/// <summary>
/// Calling this can trigger the lazy fixed HUD snapshot capture in FixedHudConflictWithTrace. Later
/// endpoint and status queries on the same candidate then switch to snapshot mode.
/// </summary>
private bool EndpointClearOfFixedHud(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !FixedHudConflictWithTrace(from, ref placement) && !FixedHudConflictWithTrace(to, ref placement); }
/// <summary>
/// Reuses the subtitle conflict test with the guide's reservation flag and bounds in place of the
/// subtitle's.
/// </summary>
private bool EndpointClearOfGuide(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !CompanionSubtitleConflict(placement.rescue, from, placement.reserveGuide, placement.guideBounds) && !CompanionSubtitleConflict(placement.rescue, to, placement.reserveGuide, placement.guideBounds); }
/// <summary>
/// Health bar overlap uses the live bounds with padding 8 and does not go through the candidate's
/// snapshot state, apart from the endpoint bounds lookup.
/// </summary>
private bool EndpointClearOfHealthBars(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !OverlapsEnemyHealthBars(from, null, 8f) && !OverlapsEnemyHealthBars(to, null, 8f); }
/// <summary>
/// The interpolated clear values call the EndpointClear helpers with the same ref placement, so
/// writing this log line can update trace counters on the candidate. placement.actor and
/// placement.label must be non-null, or GetInstanceID throws. The trailing key=value pairs are
/// fixed text, not computed values.
/// </summary>
private void LogHealthBarEndpointTrace(Vector2 baseline, Vector2 selected, int rejected, bool fresh, int lane, ref CompanionEndpointCandidate placement) => Debug.Log($"[CompanionHealthBarEndpointTrace] frame={Time.frameCount} actor={placement.actor.GetInstanceID()} slot={placement.label.GetInstanceID()} rejected={rejected} baseline={baseline:R} selected={selected:R} baselineClear={EndpointClearOfHealthBars(baseline, ref placement)} selectedClear={EndpointClearOfHealthBars(selected, ref placement)} statusClear={CompanionCandidateClear(selected, ref placement)} scale={EncounterCanvasScale:R} freshSelection={fresh} historyBreak={placement.decision.HistoryBreak} lane={lane} healthBarCount={enemyHealthBarBounds.Count} overlayActive={overlayRoot != null && overlayRoot.gameObject.activeInHierarchy} avoidanceEnabled={EnemyHealthBarAvoidanceEnabled} originalHealthBarPadding=8 nearPanelAllowed=True originalCandidates=True originalBudgets=True firstClearPriority=True retentionUnchanged=True reservationsChanged=False endpointsUnchanged=True originGuardChanged=False smoothing=False combatSafetyCertified=False");
/// <summary>
/// Same layout as the health bar trace, but baselineClear and selectedClear come from
/// EndpointClearOfGuide, and guideActive reports placement.reserveGuide.
/// </summary>
private void LogGuideEndpointTrace(Vector2 baseline, Vector2 selected, int rejected, bool fresh, int lane, ref CompanionEndpointCandidate placement) => Debug.Log($"[CompanionGuideEndpointTrace] frame={Time.frameCount} actor={placement.actor.GetInstanceID()} slot={placement.label.GetInstanceID()} rejected={rejected} baseline={baseline:R} selected={selected:R} baselineClear={EndpointClearOfGuide(baseline, ref placement)} selectedClear={EndpointClearOfGuide(selected, ref placement)} statusClear={CompanionCandidateClear(selected, ref placement)} scale={EncounterCanvasScale:R} freshSelection={fresh} historyBreak={placement.decision.HistoryBreak} lane={lane} guideActive={placement.reserveGuide} originalGuidePadding=8 nearPanelAllowed=True originalCandidates=True originalBudgets=True firstClearPriority=True retentionUnchanged=True reservationsChanged=False endpointsUnchanged=True originGuardChanged=False smoothing=False combatSafetyCertified=False");
/// <summary>
/// Unlike the other two traces, the clear checks here go through FixedHudConflictWithTrace, so
/// logging can itself capture the fixed HUD snapshot for this candidate.
/// </summary>
private void LogFixedEndpointTrace(Vector2 baseline, Vector2 selected, int rejected, bool fresh, int lane, ref CompanionEndpointCandidate placement) => Debug.Log($"[CompanionFixedEndpointTrace] frame={Time.frameCount} actor={placement.actor.GetInstanceID()} slot={placement.label.GetInstanceID()} rejected={rejected} baseline={baseline:R} selected={selected:R} baselineClear={EndpointClearOfFixedHud(baseline, ref placement)} selectedClear={EndpointClearOfFixedHud(selected, ref placement)} statusClear={CompanionCandidateClear(selected, ref placement)} scale={EncounterCanvasScale:R} freshSelection={fresh} historyBreak={placement.decision.HistoryBreak} lane={lane} nearPanelAllowed=True originalCandidates=True originalBudgets=True firstClearPriority=True retentionUnchanged=True reservationsChanged=False endpointsUnchanged=True originGuardChanged=False smoothing=False combatSafetyCertified=False");
/// <summary>
/// boundsCompared counts comparisons, while checks, incremented inside CheckReservationGeometry,
/// counts assertions. The comparison is bit-exact rather than tolerant.
/// </summary>
private static void CompareReservationBounds(Rect actual, Rect original, ref ReservationGeometryChecks fixture) { fixture.boundsCompared++; CheckReservationGeometry(DevelopmentRouteBoundsBitsEqual(actual, original), ref fixture); }
private static void CheckReservationGeometry(bool valid, ref ReservationGeometryChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Candidate reservation geometry differs from original bits or overlap"); }
/// <summary>
/// Compares a snapshot read with a fresh TryCompanionTextEndpointBounds call on the same inputs.
/// The presence check runs first and throws on a mismatch, so the envelope comparison runs only
/// when both paths agree that bounds exist.
/// </summary>
private static void CompareEndpointSnapshot(ref CompanionEndpointEnvelopeSnapshot state, Vector2 origin, Vector2 point, Vector2 size, float scale, ref EndpointSnapshotChecks fixture) { bool actual = state.Read(origin, point, size, scale, out Rect actualFrom, out Rect actualTo); bool original = TryCompanionTextEndpointBounds(origin, point, size, scale, out Rect originalFrom, out Rect originalTo); CheckEndpointSnapshot(actual == original, "original geometry presence mismatch", ref fixture); CheckEndpointSnapshot(actualFrom.Equals(originalFrom) && actualTo.Equals(originalTo), "original endpoint envelope mismatch", ref fixture); }
private static void CheckEndpointSnapshot(bool valid, string reason, ref EndpointSnapshotChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Companion endpoint snapshot: " + reason); }
/// <summary>
/// Discards the rects and keeps only whether original bounds exist. It still counts one
/// originalQueries.
/// </summary>
private static bool HasOriginalEndpointBounds(ref EndpointPresenceChecks presence, ref EndpointScale scaleState, ref EndpointPoint pointState, ref EndpointGeometry geometry) => TryOriginalEndpointBounds(out _, out _, ref presence, ref scaleState, ref pointState, ref geometry);
/// <summary>
/// Every call increments originalQueries before computing, so the counter includes queries that
/// find no bounds. The inputs are split across separate ref structs, and only their fields are read
/// here.
/// </summary>
private static bool TryOriginalEndpointBounds(out Rect from, out Rect to, ref EndpointPresenceChecks presence, ref EndpointScale scaleState, ref EndpointPoint pointState, ref EndpointGeometry geometry) { presence.originalQueries++; return TryCompanionTextEndpointBounds(geometry.origin, pointState.point, geometry.size, scaleState.scale, out from, out to); }
/// <summary>
/// An even guard compares both rects against a 1x1 rect at (9000, 9000). For example, with guard 2
/// and endpoints near the origin, the result is true. An odd guard compares against from itself, so
/// with guard 3 and from = (0, 0, 10, 10), from overlaps itself and the result is false. A from
/// with zero width or height does not overlap itself under Rect.Overlaps.
/// </summary>
internal static bool EndpointsClearOfGuardRect(Rect from, Rect to, int guard) { Rect generated = guard % 2 == 0 ? new Rect(9000f, 9000f, 1f, 1f) : from; return !(from.Overlaps(generated) || to.Overlaps(generated)); }
private static void CheckEndpointPresence(bool valid, string reason, ref EndpointPresenceChecks presence) { presence.checks++; if (!valid) throw new InvalidOperationException("Companion endpoint presence: " + reason); }
/// <summary>
/// A rect is added only when TryHudRect succeeds, so inactive or unmeasurable roots simply leave no
/// entry. Each stored rect is already padded by 8.
/// </summary>
private void AddFixedHudSnapshotRect(RectTransform root) { if (TryHudRect(root, out Rect bounds, 8f)) companionFixedHudSnapshot.Add(bounds); }
private static void CheckPlacedStatusSnapshot(bool value, ref PlacedStatusSnapshotChecks fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Placed status snapshot"); }
private static void CheckTargetSnapshot(bool valid, string message, ref TargetSnapshotChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Companion target snapshot: " + message); }
/// <summary>
/// SetParent with worldPositionStays false keeps the 130x64 size and the (x, 0) anchored position
/// relative to the fixture root. Panels can therefore be laid out side by side by varying x.
/// </summary>
private static RectTransform CreateHudSnapshotPanel(string name, float x, ref HudSnapshotFixture fixture) { RectTransform item = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); item.SetParent(fixture.root.transform, false); item.sizeDelta = new Vector2(130f, 64f); item.anchoredPosition = new Vector2(x, 0f); return item; }
private static void CheckHudSnapshot(bool valid, string message, ref HudSnapshotFixture fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Companion HUD snapshot: " + message); }
/// <summary>
/// Padding 8 matches the other HUD overlap helpers in this file. The query rect is compared without
/// padding of its own.
/// </summary>
private bool CandidateOverlapsHudRoot(RectTransform root, ref HudCandidateQuery query) { return TryHudRect(root, out Rect bounds, 8f) && query.candidate.Overlaps(bounds); }
private static void CheckMergedHistory(bool valid, string reason, ref MergedHistoryFixture fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Merged history: " + reason); }
private static RectTransform CreateMergedHistoryRect(string name, ref MergedHistoryFixture fixture) { RectTransform item = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); item.SetParent(fixture.root.transform, false); return item; }
/// <summary>
/// The text is created inactive with the body font at size 28, so it takes no part in layout or
/// placement until a test enables it.
/// </summary>
private static Text CreateMergedHistoryText(string name, ref MergedHistoryFixture fixture) { Text item = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>(); item.transform.SetParent(fixture.root.transform, false); item.font = AscentUiFonts.Body; item.fontSize = 28; item.gameObject.SetActive(false); return item; }
/// <summary>
/// Clearing placedCompanionLabels means the placement starts with no earlier labels recorded for
/// this frame. Canvas.ForceUpdateCanvases brings rect transforms up to date after the anchored
/// position change and before PlaceCompanionLabel reads them.
/// </summary>
private static void PlaceFixtureLabel(Vector2 at, ref MergedStatusFixture fixture) { fixture.ui.placedCompanionLabels.Clear(); fixture.label.gameObject.SetActive(true); fixture.label.rectTransform.anchoredPosition = at; Canvas.ForceUpdateCanvases(); fixture.ui.PlaceCompanionLabel(fixture.label, fixture.camera); }
/// <summary>
/// Clearing lane history and hiding the target label and audio subtitle removes those obstacles and
/// prior lane choices. The label is then placed from fixture.origin with no other influences.
/// </summary>
private static void PlaceFrozenStatus(ref MergedStatusFixture fixture) { fixture.ui.companionLaneHistory.Clear(); fixture.ui.targetLabel.gameObject.SetActive(false); fixture.ui.audioSubtitle.gameObject.SetActive(false); fixture.label.text = "Frozen status"; PlaceFixtureLabel(fixture.origin, ref fixture); }
/// <summary>
/// RouteVisibleFrame is set to the current frame after the leader and every route segment are
/// activated, so the route reads as visible in this frame. That is the opposite of the -1 state
/// IsRouteHidden checks. Suppression runs last, after that state exists.
/// </summary>
private static void ShowMergedLeader(ref MergedStatusFixture fixture) { fixture.background.gameObject.SetActive(true); fixture.leader.Root.gameObject.SetActive(true); foreach (CompanionStatusLeader item in fixture.leader.RouteSegments) item.Root.gameObject.SetActive(true); fixture.leader.RouteVisibleFrame = Time.frameCount; fixture.ui.SuppressMergedCompanionStatus(fixture.actor.transform); }
/// <summary>
/// History is mutated through a copy and written back, because CompanionLaneHistory is a value
/// type (a private struct). This requires an existing entry for the label, and a gap of 1 marks
/// it as last seen on the previous frame.
/// </summary>
private static void AgeLaneHistory(int gap, ref MergedStatusFixture fixture) { CompanionLaneHistory history = fixture.ui.companionLaneHistory[fixture.label]; history.Frame = Time.frameCount - gap; fixture.ui.companionLaneHistory[fixture.label] = history; }
/// <summary>
/// Same padded HUD overlap as CandidateOverlapsHudRoot, reading its rect from a different query
/// struct.
/// </summary>
private bool BoundsOverlapHudRoot(RectTransform root, ref HudBoundsQuery query) { return TryHudRect(root, out Rect bounds, 8f) && query.bounds.Overlaps(bounds); }
/// <summary>
/// The route is treated as three segments, origin→First, First→Second and Second→End, each expanded
/// by the snapshot's own padding. These are tested against bounds padded by the padding argument,
/// and any single overlap returns true.
/// </summary>
private static bool RouteOverlapsPaddedBounds(Rect bounds, float padding, ref RouteSnapshotQuery route) { Rect box = DevelopmentPaddedLocatorRect(bounds, padding); return DevelopmentRouteSegmentBounds(route.snapshot.Origin, route.snapshot.First, route.snapshot.Padding).Overlaps(box) || DevelopmentRouteSegmentBounds(route.snapshot.First, route.snapshot.Second, route.snapshot.Padding).Overlaps(box) || DevelopmentRouteSegmentBounds(route.snapshot.Second, route.snapshot.End, route.snapshot.Padding).Overlaps(box); }
/// <summary>
/// The set's Add returns false once "failure" is present, so only the first failure is logged and
/// its frame recorded. Later failures with other reasons are dropped silently until that entry is
/// removed.
/// </summary>
private void CaptureRouteFinalFailure(string reason) { if (!companionRouteFinalCaptured.Add("failure")) return; DevelopmentCompanionRouteFinalCaptureFrame = Time.frameCount; Debug.LogError($"[CompanionRouteFinalTrace] first-failure frame={Time.frameCount} room={game.Wave} reason={reason} afterMerge=True candidatesNotRendered=True readOnlyObservation=True optionalLineGuardSeparate=True performanceBenchmark=False"); }
/// <summary>
/// Builds one comma-separated key:value line for a cue reservation. The quad and copy values are
/// wrapped in brackets.
/// </summary>
internal static string FormatCueReservation(ProtectedCharacterLocatorHud.DevelopmentCueReservation reservation) => $"actor:{reservation.Actor},slot:{reservation.Slot},badge:{reservation.Badge},leader:{reservation.Leader},stroke:{reservation.Stroke},badgeVisible:{reservation.BadgeVisible},leaderVisible:{reservation.LeaderVisible},badgeBounds:{reservation.BadgeBounds},leaderBounds:{reservation.LeaderBounds},leaderQuad:[{reservation.LeaderQuad}],strokeQuad:[{reservation.StrokeQuad}],copy:[{reservation.Copy}],renderedCopy:[{reservation.RenderedCopy}]";
/// <summary>
/// Forwards to AddCompanionLeaderReservation with a fixed scale of 1 and the fixture's line and
/// endpoints, updating fixture.snapshot in place.
/// </summary>
private static void AddLeaderReservation(Rect obstacle, int source, ref LeaderReservationFixture fixture) => AddCompanionLeaderReservation(ref fixture.snapshot, obstacle, fixture.line, fixture.origin, fixture.end, 1f, source);
private static void CheckLeaderReservation(bool good, ref LeaderReservationFixture fixture) { fixture.checks++; if (!good) throw new InvalidOperationException("Companion leader reservation mismatch"); }
private bool LeaderBoundsOverlapHudRoot(RectTransform root, ref LeaderBoundsQuery query) { return TryHudRect(root, out Rect bounds, 8f) && query.bounds.Overlaps(bounds); }
/// <summary>
/// Sets Wanted first, then requires two things. SetCompanionLeaderVisibility must report a change
/// exactly when changed is expected, and the root's activeSelf must then equal wanted. Calling it
/// twice with the same wanted value should pass with changed false on the second call.
/// </summary>
private static void CheckLeaderLifecycle(bool wanted, bool changed, ref LeaderLifecycleChecks lifecycle, ref LeaderLifecycleTarget leaderState) { leaderState.leader.Wanted = wanted; lifecycle.checks++; if (SetCompanionLeaderVisibility(leaderState.leader) != changed || lifecycle.root.activeSelf != wanted) throw new InvalidOperationException("Companion leader lifecycle mismatch"); }
private static void CheckFixedRouteRendering(bool valid, ref FixedRouteRenderingChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Fixed route rendering mismatch"); }
private static void CheckLeaderGeometry(bool condition, ref LeaderGeometryChecks fixture) { fixture.checks++; if (!condition) throw new InvalidOperationException("Leader exact geometry mismatch"); }
/// <summary>
/// Maps the point from the reference transform's local space to world space, then into safeRoot's
/// local space. It widens the running extent from there. For example, with min (0, 0), max (10, 10)
/// and a point that maps to (-5, 20), the result is min (-5, 0) and max (10, 20).
/// </summary>
private void IncludeSafeRootPoint(Vector2 point, ref SafeRootPointSource source, ref SafeRootExtent extent) { Vector2 local = (Vector2)safeRoot.InverseTransformPoint(source.reference.TransformPoint(point)); extent.min = Vector2.Min(extent.min, local); extent.max = Vector2.Max(extent.max, local); }
private static void CheckTargetBackdropControl(bool value, ref TargetBackdropChecks fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Target backdrop no-op control failed."); }
/// <summary>
/// Passes only when the danger indicator refuses to follow the placement key for the given desired
/// position. The follow result itself is discarded.
/// </summary>
private static void CheckPlacementNotFollowed(WarningPlacementKey value, string name, ref WarningPlacementChecks control, ref WarningPlacementHistory placement) => CheckWarningPlacement(!placement.history.TryFollowPlacement(value, 101, placement.desired, out _), name, ref control);
private static void CheckWarningPlacement(bool passed, string name, ref WarningPlacementChecks control) { control.checks++; if (!passed) throw new InvalidOperationException("Warning placement control: " + name); }
private static void CheckTwoLineTarget(bool value, string reason, ref TwoLineTargetChecks fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Two-line target: " + reason); }
/// <summary>
/// Uses its own scaleChecks counter, so scale cache checks are tallied apart from the other
/// two-line target checks.
/// </summary>
private static void CheckTwoLineScaleCache(bool value, ref TwoLineScaleCacheChecks fixture) { fixture.scaleChecks++; if (!value) throw new InvalidOperationException("Two-line target scale cache threshold"); }
private static void CheckAnchoredCaption(bool valid, string reason, ref AnchoredCaptionChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Anchored target caption: " + reason); }
private static void CheckSubtitleReservation(bool valid, ref SubtitleReservationChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Current target subtitle reservation mismatch"); }
/// <summary>
/// The text is parented directly under the UI's safeRoot rather than a fixture root, with its local
/// layout values kept.
/// </summary>
private static Text CreateSafeRootText(string name, ref SafeRootTextFixture fixture) { Text item = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>(); item.transform.SetParent(fixture.ui.safeRoot, false); return item; }
private static void CheckMainRouteIntegration(bool valid, ref MainRouteIntegrationChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Main route integration UI mismatch"); }
/// <summary>
/// Hidden means the visible frame is the -1 marker and no segment is wanted. Array.TrueForAll
/// returns true for an empty segment array, so a leader with no segments is hidden whenever its
/// frame is -1.
/// </summary>
private static bool IsRouteHidden(CompanionStatusLeader item) => item.RouteVisibleFrame is -1 && Array.TrueForAll(item.RouteSegments, segment => !segment.Wanted);
private static void CheckRouteValueContext(bool value, ref RouteValueContextComparison comparison) { comparison.checks++; if (!value) throw new InvalidOperationException("Route value context differs from original search"); }
/// <summary>
/// Runs the same route search twice, once through the delegate overload, whose lambda records every
/// queried rect into baseline, and once through the context overload, which fills context.Queries.
/// Success, both route points, the attempt count, the selected candidate, and the number and order
/// of clearance queries must all match. cases is counted before any check, so a throwing case is
/// still tallied.
/// </summary>
private static void CompareRouteValueContext(Vector2 origin, Vector2 end, float padding, float scale, int preferred, Func<Rect, bool> predicate, ref RouteValueContextComparison comparison) { comparison.cases++; var baseline = new List<Rect>(); DevelopmentRecordedRouteClearance context = new DevelopmentRecordedRouteClearance { Predicate = predicate, Queries = new List<Rect>() }; bool originalOk = TryCompanionRoute(origin, end, padding, scale, rectangle => { baseline.Add(rectangle); return predicate(rectangle); }, out Vector2 originalFirst, out Vector2 originalSecond, out int originalAttempts, out int originalSelected, preferred); bool contextualOk = TryCompanionRoute(origin, end, padding, scale, ref context, out Vector2 contextualFirst, out Vector2 contextualSecond, out int contextualAttempts, out int contextualSelected, out _, preferred, false); CheckRouteValueContext(contextualOk == originalOk, ref comparison); CheckRouteValueContext(contextualFirst.Equals(originalFirst), ref comparison); CheckRouteValueContext(contextualSecond.Equals(originalSecond), ref comparison); CheckRouteValueContext(contextualAttempts == originalAttempts, ref comparison); CheckRouteValueContext(contextualSelected == originalSelected, ref comparison); CheckRouteValueContext(context.Queries.Count == baseline.Count, ref comparison); CheckRouteValueContext(context.Queries.SequenceEqual(baseline), ref comparison); }
private static void CheckRouteImmutableGeometry(bool value, ref RouteImmutableGeometryChecks fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Route immutable geometry differs from original bits or query order"); }
/// <summary>
/// Compares the raw IEEE bit patterns rather than using ==. For example, 0f and -0f are unequal
/// here although == calls them equal, and a NaN matches only a NaN with identical bits.
/// </summary>
internal static bool VectorBitsEqual(Vector2 first, Vector2 second) => BitConverter.SingleToInt32Bits(first.x) == BitConverter.SingleToInt32Bits(second.x) && BitConverter.SingleToInt32Bits(first.y) == BitConverter.SingleToInt32Bits(second.y);
private static void CheckRouteOwnPanel(bool valid, ref RouteOwnPanelChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Route own panel mismatch"); }
private static void CheckRouteOwnPanelSnapshot(bool valid, ref RouteOwnPanelSnapshotChecks fixture) { fixture.snapshotChecks++; if (!valid) throw new InvalidOperationException("Route own panel snapshot mismatch"); }
private static void CheckRouteTextSnapshot(bool valid, ref RouteTextSnapshotChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Route text snapshot mismatch"); }
private static Text CreateRouteText(string name, Vector2 point, ref RouteTextFixture fixture) { Text item = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>(); item.transform.SetParent(fixture.ui.safeRoot, false); item.rectTransform.sizeDelta = new Vector2(40f, 30f); item.rectTransform.anchoredPosition = point; return item; }
private static void CheckRouteTailSnapshot(bool valid, ref RouteTailSnapshotChecks fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Route tail snapshot mismatch"); }
// Check counters and fixture state of the helpers above; each struct is passed to its helpers by ref.
private struct ReservationGeometryChecks { public int checks, boundsCompared; }
private struct EndpointSnapshotChecks { public int checks; }
/// <summary>
/// originalQueries counts direct endpoint computations from TryOriginalEndpointBounds, while checks
/// counts CheckEndpointPresence assertions.
/// </summary>
private struct EndpointPresenceChecks { public int checks, originalQueries; }
/// <summary>
/// EndpointScale, EndpointPoint and EndpointGeometry split the inputs of TryOriginalEndpointBounds
/// so each part can be passed by ref on its own.
/// </summary>
private struct EndpointScale { public float scale; }
private struct EndpointPoint { public Vector2 point; }
private struct EndpointGeometry { public Vector2 origin, size; }
private struct PlacedStatusSnapshotChecks { public int checks; }
private struct TargetSnapshotChecks { public int checks; }
private struct HudSnapshotFixture { public GameObject root; public int checks; }
private struct HudCandidateQuery { public Rect candidate; }
private struct MergedHistoryFixture { public GameObject root; public int checks; }
/// <summary>
/// Bundles the UI instance with its test label, camera, placement origin, background, leader and
/// actor for the merged status helpers. It holds no counter.
/// </summary>
private struct MergedStatusFixture { public AscentWorldUi ui; public Text label; public Camera camera; public Vector2 origin; public RectTransform background; public CompanionStatusLeader leader; public GameObject actor; }
private struct HudBoundsQuery { public Rect bounds; }
private struct RouteSnapshotQuery { public CompanionRouteSnapshot snapshot; }
/// <summary>
/// snapshot is modified in place by AddLeaderReservation, and line, origin and end are the fixed
/// leader geometry shared by every reservation added.
/// </summary>
private struct LeaderReservationFixture { public CompanionLeaderReservation snapshot; public Rect line; public Vector2 origin, end; public int checks; }
private struct LeaderBoundsQuery { public Rect bounds; }
private struct LeaderLifecycleChecks { public GameObject root; public int checks; }
private struct LeaderLifecycleTarget { public CompanionStatusLeader leader; }
private struct FixedRouteRenderingChecks { public int checks; }
private struct LeaderGeometryChecks { public int checks; }
private struct SafeRootPointSource { public Transform reference; }
/// <summary>
/// Running min/max corners in safeRoot local space, widened by IncludeSafeRootPoint.
/// </summary>
private struct SafeRootExtent { public Vector2 min, max; }
private struct TargetBackdropChecks { public int checks; }
private struct WarningPlacementChecks { public int checks; }
/// <summary>
/// Pairs the danger indicator whose placement history is tested with the desired position passed to
/// TryFollowPlacement.
/// </summary>
private struct WarningPlacementHistory { public DangerIndicator history; public Vector2 desired; }
private struct TwoLineTargetChecks { public int checks; }
private struct TwoLineScaleCacheChecks { public int scaleChecks; }
private struct AnchoredCaptionChecks { public int checks; }
private struct SubtitleReservationChecks { public int checks; }
private struct SafeRootTextFixture { public AscentWorldUi ui; }
private struct MainRouteIntegrationChecks { public int checks; }
/// <summary>
/// cases counts CompareRouteValueContext calls, and checks counts the individual assertions, seven
/// per completed case.
/// </summary>
private struct RouteValueContextComparison { public int checks, cases; }
private struct RouteImmutableGeometryChecks { public int checks; }
private struct RouteOwnPanelChecks { public int checks; }
private struct RouteOwnPanelSnapshotChecks { public int snapshotChecks; }
private struct RouteTextSnapshotChecks { public int checks; }
private struct RouteTextFixture { public AscentWorldUi ui; }
private struct RouteTailSnapshotChecks { public int checks; }}
}
