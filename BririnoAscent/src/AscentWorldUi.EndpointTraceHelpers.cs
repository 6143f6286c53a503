using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent {
public sealed partial class AscentWorldUi : MonoBehaviour {
/// <summary>
/// The snapshot path runs only when a fixed HUD snapshot exists or an origin snapshot was
/// requested. Otherwise the plain query runs with no counters touched. When tracing or the
/// development fixture is on, the original query also runs, but only for comparison. The snapshot
/// answer is always the one returned, so tracing can change the counters and never the placement.
/// </summary>
private bool PlacedStatusConflictWithTrace(Rect candidate, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud && !placement.originSnapshotRequested) return CompanionPlacedStatusConflict(candidate, false, out _); bool read = CompanionPlacedStatusConflict(candidate, true, out int reads); if (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture) { bool original = CompanionPlacedStatusConflict(candidate, false, out int originalReads); placement.placedStatusQueries++; placement.placedStatusReads += reads; placement.placedStatusOriginalReads += originalReads; if (read != original) placement.placedStatusMismatches++; } return read; }
/// <summary>
/// The fixed HUD snapshot is captured lazily, on the first fixed HUD query after an origin snapshot
/// is requested. The corner reads spent capturing it are charged to snapshotCornerReads. Later
/// legacy comparisons are charged to legacyCornerReads, so the two costs stay separate. Until
/// snapshotFixedHud is set, the live overlap test is used.
/// </summary>
private bool FixedHudConflictWithTrace(Rect candidate, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud && placement.originSnapshotRequested) { int before = companionFixedHudCornerReads; CaptureCompanionFixedHudSnapshot(); placement.snapshotFixedHud = true; placement.snapshotCornerReads += companionFixedHudCornerReads - before; placement.originSnapshotStarted = true; } if (!placement.snapshotFixedHud) return CompanionLabelOverlapsFixedHud(candidate); bool read = CompanionFixedHudSnapshotOverlaps(candidate); if (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture) { placement.fixedHudQueries++; int old = companionFixedHudCornerReads; bool original = CompanionLabelOverlapsFixedHud(candidate); placement.legacyCornerReads += companionFixedHudCornerReads - old; if (read != original) placement.fixedHudMismatches++; } return read; }
/// <summary>
/// The target caption bounds are read once per placement, padded by 8 like the other HUD roots, and
/// reused for every later candidate. targetCaptured keeps this to a single read even when
/// targetActive comes back false. Without a fixed HUD snapshot, the live caption test runs every
/// time.
/// </summary>
private bool TargetLabelConflictWithTrace(Rect candidate, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud) return OverlapsTargetLabel(candidate); if (!placement.targetCaptured) { int before = companionFixedHudCornerReads; placement.targetActive = TryHudRect(targetLabel?.rectTransform, out placement.targetBounds, 8f); placement.targetCaptured = true; placement.targetSnapshotReads = companionFixedHudCornerReads - before; } bool read = CompanionTargetSnapshotOverlaps(candidate, placement.targetActive, placement.targetBounds); if (companionTargetSnapshotTrace || developmentOriginSnapshotFixture) { placement.targetQueries++; int old = companionFixedHudCornerReads; bool original = OverlapsTargetLabel(candidate); placement.targetLegacyReads += companionFixedHudCornerReads - old; if (read != original) placement.targetMismatches++; } return read; }
/// <summary>
/// With a snapshot, endpoint bounds come from the cached envelope. In trace or fixture mode, a
/// result differs when presence, from or to is not exactly equal to a fresh computation. Any such
/// difference adds one mismatch but does not change the returned value.
/// </summary>
private bool TryEndpointBoundsWithTrace(Vector2 point, out Rect from, out Rect to, ref CompanionEndpointCandidate placement) { if (!placement.snapshotFixedHud) return TryCompanionTextEndpointBounds(placement.origin, point, placement.size, EncounterCanvasScale, out from, out to); bool read = placement.endpointSnapshot.Read(placement.origin, point, placement.size, EncounterCanvasScale, out from, out to); if (companionFixedHudSnapshotTrace || developmentOriginSnapshotFixture) { bool original = TryCompanionTextEndpointBounds(placement.origin, point, placement.size, EncounterCanvasScale, out Rect expectedFrom, out Rect expectedTo); if (read != original || !from.Equals(expectedFrom) || !to.Equals(expectedTo)) placement.endpointSnapshotMismatches++; } return read; }
/// <summary>
/// An endpoint whose bounds cannot be computed counts as clear. Each of the from and to boxes must
/// avoid the target caption and the reserved subtitle. The &amp;&amp; chain stops at the first
/// conflict, so trace counters only record the queries that were actually made.
/// </summary>
private bool EndpointClearOfTargetAndSubtitle(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !TargetLabelConflictWithTrace(from, ref placement) && !TargetLabelConflictWithTrace(to, ref placement) && !CompanionSubtitleConflict(placement.rescue, from, placement.reserveSubtitle, placement.subtitleBounds) && !CompanionSubtitleConflict(placement.rescue, to, placement.reserveSubtitle, placement.subtitleBounds); }
/// <summary>
/// This has the same shape as the target check, but it tests the endpoint boxes against the fixed
/// HUD through the snapshot-aware query. Missing endpoint bounds count as clear.
/// </summary>
private bool EndpointClearOfFixedHud(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !FixedHudConflictWithTrace(from, ref placement) && !FixedHudConflictWithTrace(to, ref placement); }
/// <summary>
/// This reuses the subtitle conflict test with the guide reservation and guide bounds instead of
/// the subtitle ones.
/// </summary>
private bool EndpointClearOfGuide(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !CompanionSubtitleConflict(placement.rescue, from, placement.reserveGuide, placement.guideBounds) && !CompanionSubtitleConflict(placement.rescue, to, placement.reserveGuide, placement.guideBounds); }
/// <summary>
/// Health bars are tested live with padding 8 and no excluded bar, so no snapshot or trace counter
/// is involved.
/// </summary>
private bool EndpointClearOfHealthBars(Vector2 point, ref CompanionEndpointCandidate placement) { if (!TryEndpointBoundsWithTrace(point, out Rect from, out Rect to, ref placement)) return true; return !OverlapsEnemyHealthBars(from, null, 8f) && !OverlapsEnemyHealthBars(to, null, 8f); }
/// <summary>
/// These clear flags are recomputed while logging. When a snapshot is active, the trace counters on
/// the placement can move because of the log call itself. The fixed flags such as
/// originalHealthBarPadding=8 are constant text, not measured values.
/// </summary>
private void LogHealthBarEndpointTrace(Vector2 baseline, Vector2 selected, int rejected, bool fresh, int lane, ref CompanionEndpointCandidate placement) => Debug.Log($"[CompanionHealthBarEndpointTrace] frame={Time.frameCount} actor={placement.actor.GetInstanceID()} slot={placement.label.GetInstanceID()} rejected={rejected} baseline={baseline:R} selected={selected:R} baselineClear={EndpointClearOfHealthBars(baseline, ref placement)} selectedClear={EndpointClearOfHealthBars(selected, ref placement)} statusClear={CompanionCandidateClear(selected, ref placement)} scale={EncounterCanvasScale:R} freshSelection={fresh} historyBreak={placement.decision.HistoryBreak} lane={lane} healthBarCount={enemyHealthBarBounds.Count} overlayActive={overlayRoot != null && overlayRoot.gameObject.activeInHierarchy} avoidanceEnabled={EnemyHealthBarAvoidanceEnabled} originalHealthBarPadding=8 nearPanelAllowed=True originalCandidates=True originalBudgets=True firstClearPriority=True retentionUnchanged=True reservationsChanged=False endpointsUnchanged=True originGuardChanged=False smoothing=False combatSafetyCertified=False");
private void LogGuideEndpointTrace(Vector2 baseline, Vector2 selected, int rejected, bool fresh, int lane, ref CompanionEndpointCandidate placement) => Debug.Log($"[CompanionGuideEndpointTrace] frame={Time.frameCount} actor={placement.actor.GetInstanceID()} slot={placement.label.GetInstanceID()} rejected={rejected} baseline={baseline:R} selected={selected:R} baselineClear={EndpointClearOfGuide(baseline, ref placement)} selectedClear={EndpointClearOfGuide(selected, ref placement)} statusClear={CompanionCandidateClear(selected, ref placement)} scale={EncounterCanvasScale:R} freshSelection={fresh} historyBreak={placement.decision.HistoryBreak} lane={lane} guideActive={placement.reserveGuide} originalGuidePadding=8 nearPanelAllowed=True originalCandidates=True originalBudgets=True firstClearPriority=True retentionUnchanged=True reservationsChanged=False endpointsUnchanged=True originGuardChanged=False smoothing=False combatSafetyCertified=False");
private void LogFixedEndpointTrace(Vector2 baseline, Vector2 selected, int rejected, bool fresh, int lane, ref CompanionEndpointCandidate placement) => Debug.Log($"[CompanionFixedEndpointTrace] frame={Time.frameCount} actor={placement.actor.GetInstanceID()} slot={placement.label.GetInstanceID()} rejected={rejected} baseline={baseline:R} selected={selected:R} baselineClear={EndpointClearOfFixedHud(baseline, ref placement)} selectedClear={EndpointClearOfFixedHud(selected, ref placement)} statusClear={CompanionCandidateClear(selected, ref placement)} scale={EncounterCanvasScale:R} freshSelection={fresh} historyBreak={placement.decision.HistoryBreak} lane={lane} nearPanelAllowed=True originalCandidates=True originalBudgets=True firstClearPriority=True retentionUnchanged=True reservationsChanged=False endpointsUnchanged=True originGuardChanged=False smoothing=False combatSafetyCertified=False");
private static void CompareReservationBounds(Rect actual, Rect original, ref ll fixture) { fixture.boundsCompared++; CheckReservationGeometry(DevelopmentRouteBoundsBitsEqual(actual, original), ref fixture); }
private static void CheckReservationGeometry(bool valid, ref ll fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Candidate reservation geometry differs from original bits or overlap"); }
/// <summary>
/// The first check compares whether both sides produced bounds at all. The second compares the
/// envelopes, including when both sides failed.
/// </summary>
private static void CompareEndpointSnapshot(ref CompanionEndpointEnvelopeSnapshot state, Vector2 origin, Vector2 point, Vector2 size, float scale, ref lm fixture) { bool actual = state.Read(origin, point, size, scale, out Rect actualFrom, out Rect actualTo); bool original = TryCompanionTextEndpointBounds(origin, point, size, scale, out Rect originalFrom, out Rect originalTo); CheckEndpointSnapshot(actual == original, "original geometry presence mismatch", ref fixture); CheckEndpointSnapshot(actualFrom.Equals(originalFrom) && actualTo.Equals(originalTo), "original endpoint envelope mismatch", ref fixture); }
private static void CheckEndpointSnapshot(bool valid, string reason, ref lm fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Companion endpoint snapshot: " + reason); }
private static bool HasOriginalEndpointBounds(ref ln presence, ref lo scaleState, ref lp pointState, ref lq geometry) => TryOriginalEndpointBounds(out _, out _, ref presence, ref scaleState, ref pointState, ref geometry);
/// <summary>
/// Each original lookup bumps originalQueries before computing, so callers can count how often the
/// uncached path ran.
/// </summary>
private static bool TryOriginalEndpointBounds(out Rect from, out Rect to, ref ln presence, ref lo scaleState, ref lp pointState, ref lq geometry) { presence.originalQueries++; return TryCompanionTextEndpointBounds(geometry.origin, pointState.point, geometry.size, scaleState.scale, out from, out to); }
/// <summary>
/// When guard is even, the test rect is a 1x1 rect at 9000,9000. When guard is odd, the test rect
/// is from itself, so the result is false whenever from has positive width and height.
/// </summary>
internal static bool EndpointsClearOfGuardRect(Rect from, Rect to, int guard) { Rect generated = guard % 2 == 0 ? new Rect(9000f, 9000f, 1f, 1f) : from; return !(from.Overlaps(generated) || to.Overlaps(generated)); }
private static void CheckEndpointPresence(bool valid, string reason, ref ln presence) { presence.checks++; if (!valid) throw new InvalidOperationException("Companion endpoint presence: " + reason); }
private void AddFixedHudSnapshotRect(RectTransform root) { if (TryHudRect(root, out Rect bounds, 8f)) companionFixedHudSnapshot.Add(bounds); }
private static void CheckPlacedStatusSnapshot(bool value, ref lr fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Placed status snapshot"); }
private static void CheckTargetSnapshot(bool valid, string message, ref ls fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Companion target snapshot: " + message); }
/// <summary>
/// Fixture panels are 130 by 64, positioned only along x at the given offset.
/// </summary>
private static RectTransform CreateHudSnapshotPanel(string name, float x, ref lt fixture) { RectTransform item = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); item.SetParent(fixture.root.transform, false); item.sizeDelta = new Vector2(130f, 64f); item.anchoredPosition = new Vector2(x, 0f); return item; }
private static void CheckHudSnapshot(bool valid, string message, ref lt fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Companion HUD snapshot: " + message); }
private bool CandidateOverlapsHudRoot(RectTransform root, ref lu query) { return TryHudRect(root, out Rect bounds, 8f) && query.candidate.Overlaps(bounds); }
private static void CheckMergedHistory(bool valid, string reason, ref md fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Merged history: " + reason); }
private static RectTransform CreateMergedHistoryRect(string name, ref md fixture) { RectTransform item = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); item.SetParent(fixture.root.transform, false); return item; }
/// <summary>
/// Fixture text starts inactive, so it does not count as visible HUD until a test turns it on.
/// </summary>
private static Text CreateMergedHistoryText(string name, ref md fixture) { Text item = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>(); item.transform.SetParent(fixture.root.transform, false); item.font = AscentUiFonts.Body; item.fontSize = 28; item.gameObject.SetActive(false); return item; }
/// <summary>
/// The placed labels list is cleared first so that earlier placements in the fixture cannot block
/// this one. ForceUpdateCanvases refreshes layout so the placement sees the new anchored position.
/// </summary>
private static void PlaceFixtureLabel(Vector2 at, ref me fixture) { fixture.ui.placedCompanionLabels.Clear(); fixture.label.gameObject.SetActive(true); fixture.label.rectTransform.anchoredPosition = at; Canvas.ForceUpdateCanvases(); fixture.ui.PlaceCompanionLabel(fixture.label, fixture.camera); }
/// <summary>
/// Lane history is cleared and the target caption and subtitle are hidden. This leaves the label
/// placed only against the fixed HUD.
/// </summary>
private static void PlaceFrozenStatus(ref me fixture) { fixture.ui.companionLaneHistory.Clear(); fixture.ui.targetLabel.gameObject.SetActive(false); fixture.ui.audioSubtitle.gameObject.SetActive(false); fixture.label.text = "Frozen status"; PlaceFixtureLabel(fixture.origin, ref fixture); }
/// <summary>
/// The leader, background and every route segment are made active and the visible frame is stamped
/// to now. This happens before suppression so that there is something for it to act on.
/// </summary>
private static void ShowMergedLeader(ref me fixture) { fixture.background.gameObject.SetActive(true); fixture.leader.Root.gameObject.SetActive(true); foreach (CompanionStatusLeader item in fixture.leader.RouteSegments) item.Root.gameObject.SetActive(true); fixture.leader.RouteVisibleFrame = Time.frameCount; fixture.ui.SuppressMergedCompanionStatus(fixture.actor.transform); }
/// <summary>
/// History is mutated through a copy and written back, which suggests CompanionLaneHistory is a
/// value type. This requires an existing entry for the label, and a gap of 1 marks it as last seen
/// on the previous frame.
/// </summary>
private static void AgeLaneHistory([Optional, DefaultParameterValue(1)] int gap, ref me fixture) { CompanionLaneHistory history = fixture.ui.companionLaneHistory[fixture.label]; history.Frame = Time.frameCount - gap; fixture.ui.companionLaneHistory[fixture.label] = history; }
private bool BoundsOverlapHudRoot(RectTransform root, ref mh query) { return TryHudRect(root, out Rect bounds, 8f) && query.bounds.Overlaps(bounds); }
/// <summary>
/// The route is covered by three padded segment boxes, origin to first, first to second, and second
/// to end. A hit on any one of them counts as an overlap.
/// </summary>
private static bool RouteOverlapsPaddedBounds(Rect bounds, float padding, ref mj route) { Rect box = DevelopmentPaddedLocatorRect(bounds, padding); return DevelopmentRouteSegmentBounds(route.snapshot.Origin, route.snapshot.First, route.snapshot.Padding).Overlaps(box) || DevelopmentRouteSegmentBounds(route.snapshot.First, route.snapshot.Second, route.snapshot.Padding).Overlaps(box) || DevelopmentRouteSegmentBounds(route.snapshot.Second, route.snapshot.End, route.snapshot.Padding).Overlaps(box); }
/// <summary>
/// The HashSet key "failure" ensures only the first failure is logged. Later failures return early,
/// even with a different reason.
/// </summary>
private void CaptureRouteFinalFailure(string reason) { if (!companionRouteFinalCaptured.Add("failure")) return; DevelopmentCompanionRouteFinalCaptureFrame = Time.frameCount; Debug.LogError($"[CompanionRouteFinalTrace] first-failure frame={Time.frameCount} room={game.Wave} reason={reason} afterMerge=True candidatesNotRendered=True readOnlyObservation=True optionalLineGuardSeparate=True performanceBenchmark=False"); }
internal static string FormatCueReservation(ProtectedCharacterLocatorHud.DevelopmentCueReservation reservation) => $"actor:{reservation.Actor},slot:{reservation.Slot},badge:{reservation.Badge},leader:{reservation.Leader},stroke:{reservation.Stroke},badgeVisible:{reservation.BadgeVisible},leaderVisible:{reservation.LeaderVisible},badgeBounds:{reservation.BadgeBounds},leaderBounds:{reservation.LeaderBounds},leaderQuad:[{reservation.LeaderQuad}],strokeQuad:[{reservation.StrokeQuad}],copy:[{reservation.Copy}],renderedCopy:[{reservation.RenderedCopy}]";
private static void AddLeaderReservation(Rect obstacle, int source, ref ml fixture) => AddCompanionLeaderReservation(ref fixture.snapshot, obstacle, fixture.line, fixture.origin, fixture.end, 1f, source);
private static void CheckLeaderReservation(bool good, ref ml fixture) { fixture.checks++; if (!good) throw new InvalidOperationException("Companion leader reservation mismatch"); }
private bool LeaderBoundsOverlapHudRoot(RectTransform root, ref mm query) { return TryHudRect(root, out Rect bounds, 8f) && query.bounds.Overlaps(bounds); }
/// <summary>
/// Setting Wanted must come before the visibility call. The call's "changed" result and the root's
/// activeSelf are then both checked against what was requested.
/// </summary>
private static void CheckLeaderLifecycle(bool wanted, bool changed, ref mn lifecycle, ref mo leaderState) { leaderState.leader.Wanted = wanted; lifecycle.checks++; if (SetCompanionLeaderVisibility(leaderState.leader) != changed || lifecycle.root.activeSelf != wanted) throw new InvalidOperationException("Companion leader lifecycle mismatch"); }
private static void CheckFixedRouteRendering(bool valid, ref mp fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Fixed route rendering mismatch"); }
private static void CheckLeaderGeometry(bool condition, ref ms fixture) { fixture.checks++; if (!condition) throw new InvalidOperationException("Leader exact geometry mismatch"); }
/// <summary>
/// The point is taken from source.reference space to world space and then into safeRoot space.
/// After that it widens the running min and max extent.
/// </summary>
private void IncludeSafeRootPoint(Vector2 point, ref mt source, ref mu extent) { Vector2 local = (Vector2)safeRoot.InverseTransformPoint(source.reference.TransformPoint(point)); extent.min = Vector2.Min(extent.min, local); extent.max = Vector2.Max(extent.max, local); }
private static void CheckTargetBackdropControl(bool value, ref mv fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Target backdrop no-op control failed."); }
/// <summary>
/// The placement must not be followed for the key, using 101 as the frame argument.
/// </summary>
private static void CheckPlacementNotFollowed(WarningPlacementKey value, string name, ref mw control, ref mx placement) => CheckWarningPlacement(!placement.history.TryFollowPlacement(value, 101, placement.desired, out _), name, ref control);
private static void CheckWarningPlacement(bool passed, string name, ref mw control) { control.checks++; if (!passed) throw new InvalidOperationException("Warning placement control: " + name); }
private static void CheckTwoLineTarget(bool value, string reason, ref hq fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Two-line target: " + reason); }
private static void CheckTwoLineScaleCache(bool value, ref hr fixture) { fixture.scaleChecks++; if (!value) throw new InvalidOperationException("Two-line target scale cache threshold"); }
private static void CheckAnchoredCaption(bool valid, string reason, ref hs fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Anchored target caption: " + reason); }
private static void CheckSubtitleReservation(bool valid, ref ht fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Current target subtitle reservation mismatch"); }
private static Text CreateSafeRootText(string name, ref hu fixture) { Text item = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>(); item.transform.SetParent(fixture.ui.safeRoot, false); return item; }
private static void CheckMainRouteIntegration(bool valid, ref hv fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Main route integration UI mismatch"); }
/// <summary>
/// A route counts as hidden only when the visible frame is -1 and no segment is wanted.
/// </summary>
private static bool IsRouteHidden(CompanionStatusLeader item) => item.RouteVisibleFrame is -1 && Array.TrueForAll(item.RouteSegments, segment => !segment.Wanted);
private static void CheckRouteValueContext(bool value, ref hx comparison) { comparison.checks++; if (!value) throw new InvalidOperationException("Route value context differs from original search"); }
/// <summary>
/// The original search is run with a lambda that records every rectangle it asks about. The
/// contextual search must then match it on success, both bend points, score, rejected count, and
/// the exact sequence of queried rectangles. Because of the order check, reordering candidate
/// evaluation breaks this comparison even when the chosen route stays the same.
/// </summary>
private static void CompareRouteValueContext(Vector2 origin, Vector2 end, float padding, float scale, int preferred, Func<Rect, bool> predicate, ref hx comparison) { comparison.cases++; var baseline = new List<Rect>(); DevelopmentRecordedRouteClearance context = new DevelopmentRecordedRouteClearance { Predicate = predicate, Queries = new List<Rect>() }; bool originalOk = TryCompanionRoute(origin, end, padding, scale, rectangle => { baseline.Add(rectangle); return predicate(rectangle); }, out Vector2 originalFirst, out Vector2 originalSecond, out int originalScore, out int originalRejected, preferred); bool contextualOk = TryCompanionRoute(origin, end, padding, scale, ref context, out Vector2 contextualFirst, out Vector2 contextualSecond, out int contextualScore, out int contextualRejected, out _, preferred, false); CheckRouteValueContext(contextualOk == originalOk, ref comparison); CheckRouteValueContext(contextualFirst.Equals(originalFirst), ref comparison); CheckRouteValueContext(contextualSecond.Equals(originalSecond), ref comparison); CheckRouteValueContext(contextualScore == originalScore, ref comparison); CheckRouteValueContext(contextualRejected == originalRejected, ref comparison); CheckRouteValueContext(context.Queries.Count == baseline.Count, ref comparison); CheckRouteValueContext(context.Queries.SequenceEqual(baseline), ref comparison); }
private static void CheckRouteImmutableGeometry(bool value, ref ib fixture) { fixture.checks++; if (!value) throw new InvalidOperationException("Route immutable geometry differs from original bits or query order"); }
/// <summary>
/// Equality here compares raw float bits, so 0f and -0f differ and a NaN can equal itself. Vector2
/// equality would answer differently in both cases.
/// </summary>
internal static bool VectorBitsEqual(Vector2 first, Vector2 second) => BitConverter.SingleToInt32Bits(first.x) == BitConverter.SingleToInt32Bits(second.x) && BitConverter.SingleToInt32Bits(first.y) == BitConverter.SingleToInt32Bits(second.y);
private static void CheckRouteOwnPanel(bool valid, ref ig fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Route own panel mismatch"); }
private static void CheckRouteOwnPanelSnapshot(bool valid, ref ih fixture) { fixture.snapshotChecks++; if (!valid) throw new InvalidOperationException("Route own panel snapshot mismatch"); }
private static void CheckRouteTextSnapshot(bool valid, ref ii fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Route text snapshot mismatch"); }
/// <summary>
/// Route texts are 40 by 30 and placed under safeRoot at the given point.
/// </summary>
private static Text CreateRouteText(string name, Vector2 point, ref ij fixture) { Text item = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>(); item.transform.SetParent(fixture.ui.safeRoot, false); item.rectTransform.sizeDelta = new Vector2(40f, 30f); item.rectTransform.anchoredPosition = point; return item; }
private static void CheckRouteTailSnapshot(bool valid, ref ik fixture) { fixture.checks++; if (!valid) throw new InvalidOperationException("Route tail snapshot mismatch"); }
// Closure records of the fixture helpers above; each holds what its helpers read and write.
private struct ll { public int checks, boundsCompared; }
private struct lm { public int checks; }
private struct ln { public int checks, originalQueries; }
private struct lo { public float scale; }
private struct lp { public Vector2 point; }
private struct lq { public Vector2 origin, size; }
private struct lr { public int checks; }
private struct ls { public int checks; }
private struct lt { public GameObject root; public int checks; }
private struct lu { public Rect candidate; }
private struct md { public GameObject root; public int checks; }
private struct me { public AscentWorldUi ui; public Text label; public Camera camera; public Vector2 origin; public RectTransform background; public CompanionStatusLeader leader; public GameObject actor; }
private struct mh { public Rect bounds; }
private struct mj { public CompanionRouteSnapshot snapshot; }
private struct ml { public CompanionLeaderReservation snapshot; public Rect line; public Vector2 origin, end; public int checks; }
private struct mm { public Rect bounds; }
private struct mn { public GameObject root; public int checks; }
private struct mo { public CompanionStatusLeader leader; }
private struct mp { public int checks; }
private struct ms { public int checks; }
private struct mt { public Transform reference; }
private struct mu { public Vector2 min, max; }
private struct mv { public int checks; }
private struct mw { public int checks; }
private struct mx { public DangerIndicator history; public Vector2 desired; }
private struct hq { public int checks; }
private struct hr { public int scaleChecks; }
private struct hs { public int checks; }
private struct ht { public int checks; }
private struct hu { public AscentWorldUi ui; }
private struct hv { public int checks; }
private struct hx { public int checks, cases; }
private struct ib { public int checks; }
private struct ig { public int checks; }
private struct ih { public int snapshotChecks; }
private struct ii { public int checks; }
private struct ij { public AscentWorldUi ui; }
private struct ik { public int checks; }}
}
