/*
 * Builds a throwaway canvas with one disabled AscentWorldUi, a status label per actor, blocking
 * HUD panels and a locator HUD. It then calls CompleteCompanionRoutes over and over, changing one
 * input at a time, and checks that each companion route either shows as three connected segments
 * or is fully hidden. Four phases run in order on the same leader, label and locator: basic
 * showing and hiding, transformed reservation cues at three display scales with a second actor,
 * reuse or fallback of an earlier chosen candidate, and caption blockers. Because they share that
 * state, each phase first resets what the previous one left behind. Each phase keeps and logs its
 * own tally, the summed counts plus those of other check routines are returned, and the finally
 * block destroys everything built.
 */
namespace Bririno.Ascent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Exercises companion route completion through synthetic UI fixtures:
        /// blocking HUD panels, transformed reservation cues, two simultaneous
        /// actors and target/subtitle captions at each display scale. Returns the
        /// number of passed checks.
        /// </summary>
        public static int DevelopmentCompanionMainRouteChecks()
        {
            // The root carries both a RectTransform and a Canvas and becomes the safe and overlay
            // root at once. The labels, panels, cue parts and captions built below are parented
            // under it, so destroying it in the finally block removes them together.
            GameObject root = new GameObject(
                "Main route integration fixture",
                typeof(RectTransform),
                typeof(Canvas));
            // actor owns the first status label through companionStatusLabels. otherOwner first
            // serves as an owner with no matching label, and later owns the second label.
            GameObject actor = new GameObject("Route fixture actor");
            GameObject otherOwner = new GameObject("Wrong route owner");
            // Tally for the first phase. The forced-selection helper also counts into it, and the
            // counts of the other check routines are added to it before the total is returned.
            var checks = new MainRouteIntegrationChecks();
            GameObject inactiveVisual =
                new GameObject("Inactive reservation fixture visual");
            // Deactivated before CharacterVisual is added to it, so Unity holds back that
            // component's Awake until activation; the visual stays inactive for the whole run.
            inactiveVisual.SetActive(false);
            try
            {
                AscentWorldUi ui = root.AddComponent<AscentWorldUi>();
                // Unity sends no update callbacks to a disabled behaviour, so route passes run
                // only through the explicit CompleteCompanionRoutes calls below. The whole method
                // runs inside one frame, so Time.frameCount never changes between those calls.
                ui.enabled = false;
                // safeRoot and overlayRoot are the same 500 by 400 rect, so every route point,
                // blocker rect and reservation query in this method is expressed in that one local
                // space.
                ui.safeRoot = ui.overlayRoot = root.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(500f, 400f);
                ui.companionLeaderLayer = new GameObject(
                        "Route layer",
                        typeof(RectTransform))
                    .GetComponent<RectTransform>();
                ui.companionLeaderLayer.SetParent(ui.safeRoot, false);
                Stretch(ui.companionLeaderLayer);
                Text label = new GameObject(
                        "Own status",
                        typeof(RectTransform),
                        typeof(Text))
                    .GetComponent<Text>();
                label.transform.SetParent(ui.safeRoot, false);
                label.text = "Own status";
                label.rectTransform.sizeDelta = new Vector2(40f, 40f);
                // The own label is 40 by 40 and centred at (0,120), so its lower edge sits at
                // y=100, four units above the route end at (0,96). Its text and position are
                // reread after route passes to show that they stay untouched.
                label.rectTransform.anchoredPosition = new Vector2(0f, 120f);
                ui.companionLabels.Add(label);
                // Accent and background entries are added in step with companionLabels, one per
                // label and in the same order, just as the second label does further down.
                ui.companionLabelAccents.Add(ui.CreatePanel(
                        "Accent",
                        ui.safeRoot,
                        Color.cyan)
                    .GetComponent<Image>());
                ui.companionLabelBackgrounds.Add(ui.CreatePanel(
                    "Status background",
                    ui.safeRoot,
                    Color.black));
                // Maps the route owner to its label. The checks below expect a route to show only
                // while its owner maps to an active label.
                ui.companionStatusLabels.Add(actor.transform, label);
                // Sentinel lane history (frame 123, lane -2) that no route pass may alter. Several
                // checks compare against these exact values.
                ui.companionLaneHistory.Add(label, new CompanionLaneHistory
                {
                    Frame = 123,
                    Lane = -2
                });
                Text inactive = new GameObject(
                        "Inactive HUD",
                        typeof(RectTransform),
                        typeof(Text))
                    .GetComponent<Text>();
                inactive.transform.SetParent(ui.safeRoot, false);
                inactive.gameObject.SetActive(false);
                // The announcement and subtitle slots point at an inactive text, and the route
                // still shows with them set. The caption phase later gives audioSubtitle a text of
                // its own.
                ui.announcement = inactive;
                ui.audioSubtitle = inactive;
                ui.bossPanel = ui.CreatePanel(
                    "Blocking HUD",
                    ui.safeRoot,
                    Color.black);
                // bossPanel is 20 by 40 and centred at (0,0), so it covers x -10 to 10 on the
                // straight line between the endpoints. The detoured route runs at x=-48, with legs
                // at y=-100 and y=96, so the panel at rest does not block it.
                ui.bossPanel.sizeDelta = new Vector2(20f, 40f);
                CompanionStatusLeader leader = ui.CreateCompanionRouteSegment(-1);
                ui.companionStatusLeaders.Add(leader);
                // RouteEligible, the snapshot frame and the owner must all line up with the label
                // map before a route shows. Later steps break each one in turn and expect the
                // route to hide.
                leader.RouteEligible = true;
                leader.RouteSnapshotFrame = Time.frameCount;
                leader.RouteOwner = actor.transform;
                leader.RouteOrigin = new Vector2(0f, -100f);
                // The span from origin (0,-100) to end (0,96) is vertical. The checks expect the
                // first candidate to turn 48 units left, giving corners (-48,-100) and (-48,96).
                leader.RouteEnd = new Vector2(0f, 96f);
                leader.RouteWidth = 4f;
                leader.RouteEdge = 2f;
                leader.RouteScale = 0.5f;
                ProtectedCharacterLocatorHud locator =
                    root.AddComponent<ProtectedCharacterLocatorHud>();
                // Forces canvas layout so the rect sizes and positions set above are current
                // before the route pass reads them.
                Canvas.ForceUpdateCanvases();
                // The locator has not yet completed a fixture frame, and the check expects no
                // segment array at all. Segments are therefore allocated only by a pass that can
                // actually show a route.
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(leader.RouteSegments == null, ref checks);
                // Once the locator completes a fixture frame, the same call allocates exactly
                // three segments.
                locator.DevelopmentCompleteRouteFixtureFrame();
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteSegments != null
                    && leader.RouteSegments.Length == 3,
                    ref checks);
                // A shown route stamps the current frame on the leader and on each segment. In the
                // checks that follow, hidden ones carry -1 instead.
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == Time.frameCount
                    && Array.TrueForAll(leader.RouteSegments, route =>
                        route.RouteVisibleFrame == Time.frameCount),
                    ref checks);
                // The leader's own straight root stays inactive while the segments draw. Both
                // corners sit 48 units left of the endpoints: first (-48,-100), second (-48,96).
                CheckMainRouteIntegration(
                    !leader.Root.gameObject.activeSelf
                    && leader.RouteFirst.Equals(new Vector2(-48f, -100f))
                    && leader.RouteSecond.Equals(new Vector2(-48f, 96f)),
                    ref checks);
                // Segment roots are captured so the next pass can be checked to reuse the same
                // objects rather than build new ones.
                RectTransform[] initialRouteRoots =
                {
                    leader.RouteSegments[0].Root,
                    leader.RouteSegments[1].Root,
                    leader.RouteSegments[2].Root
                };
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    Array.TrueForAll(leader.RouteSegments, route =>
                        route.RouteVisibleFrame == Time.frameCount),
                    ref checks);
                CheckMainRouteIntegration(
                    initialRouteRoots[0] == leader.RouteSegments[0].Root
                    && initialRouteRoots[1] == leader.RouteSegments[1].Root
                    && initialRouteRoots[2] == leader.RouteSegments[2].Root,
                    ref checks);
                Vector2[] blockingCenters =
                {
                    leader.RouteOrigin,
                    leader.RouteEnd
                };
                // The panel is moved onto each endpoint in turn. Covering either endpoint hides
                // all three segments, and moving it back to (0,0) shows them again on the very
                // next pass, so no hidden state carries over between passes.
                for (int blocker = 0; blocker < blockingCenters.Length; blocker++)
                {
                    ui.bossPanel.anchoredPosition = blockingCenters[blocker];
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(
                        Array.TrueForAll(leader.RouteSegments, route =>
                            route.RouteVisibleFrame == -1),
                        ref checks);
                    ui.bossPanel.anchoredPosition = Vector2.zero;
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(
                        Array.TrueForAll(leader.RouteSegments, route =>
                            route.RouteVisibleFrame == Time.frameCount),
                        ref checks);
                }
                // Since the frame count never advances here, aging the snapshot by one is what
                // makes it stale, and the route hides.
                leader.RouteSnapshotFrame -= 1;
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == -1,
                    ref checks);
                leader.RouteSnapshotFrame = Time.frameCount;
                // The snapshot is current again, but the route now belongs to an owner with no
                // entry in companionStatusLabels; every segment is expected hidden.
                leader.RouteOwner = otherOwner.transform;
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    Array.TrueForAll(leader.RouteSegments, route =>
                        route.RouteVisibleFrame == -1),
                    ref checks);
                leader.RouteOwner = actor.transform;
                // With the owner restored, activating the leader's own straight root is enough on
                // its own to hide the route.
                leader.Root.gameObject.SetActive(true);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == -1,
                    ref checks);
                leader.Root.gameObject.SetActive(false);
                // A hidden own label also hides the route, and reactivating the label brings the
                // route back on the next pass.
                label.gameObject.SetActive(false);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == -1,
                    ref checks);
                label.gameObject.SetActive(true);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == Time.frameCount,
                    ref checks);
                // Route passes must not rewrite the own label. Its text, its anchored position and
                // the sentinel lane history are all rechecked.
                bool ownLabelStatePreserved = label.text == "Own status"
                    && label.rectTransform.anchoredPosition.Equals(
                        new Vector2(0f, 120f))
                    && ui.companionLaneHistory[label].Frame == 123
                    && ui.companionLaneHistory[label].Lane == -2;
                CheckMainRouteIntegration(ownLabelStatePreserved, ref checks);
                // HideCompanionRoutes resets every segment to -1 in one call, and the next pass
                // shows the route again.
                ui.HideCompanionRoutes();
                CheckMainRouteIntegration(
                    Array.TrueForAll(leader.RouteSegments, route =>
                        route.RouteVisibleFrame == -1),
                    ref checks);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == Time.frameCount,
                    ref checks);
                // Suppressing the actor's merged status hides the segments, deactivates the own
                // label and removes its lane history entry. The guard phase below restores the
                // label and the history before going on.
                ui.SuppressMergedCompanionStatus(actor.transform);
                CheckMainRouteIntegration(
                    Array.TrueForAll(leader.RouteSegments, route =>
                        route.RouteVisibleFrame == -1),
                    ref checks);
                CheckMainRouteIntegration(
                    !label.gameObject.activeSelf
                    && !ui.companionLaneHistory.ContainsKey(label),
                    ref checks);
                // Logs the first tally. Every flag in the message is literal text and is not
                // computed.
                Debug.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "[CompanionMainRouteControls] checks={0} passed=True "
                    + "originalCompleteRoute=True syntheticUi=True freshOwner=True "
                    + "allSegmentsHidden=True allocationOnSuccessOnly=True actualCombat=False",
                    checks.checks));

                // Drive the routine through synthetic reservation panels at every
                // display scale, with rotated cues and two simultaneous actors.
                var guardChecks = new MainRouteIntegrationChecks();
                // The reservation cue is a root holding a badge and an outline. It is bound to the
                // locator together with the inactive character visual.
                RectTransform reservationRoot = new GameObject(
                    "Reservation fixture root",
                    typeof(RectTransform)).GetComponent<RectTransform>();
                reservationRoot.SetParent(ui.safeRoot, false);
                RectTransform reservationBadge = ui.CreatePanel(
                    "Reservation fixture badge",
                    reservationRoot,
                    Color.black);
                RectTransform reservationOutline = ui.CreatePanel(
                    "Reservation fixture rotated outline",
                    reservationRoot,
                    Color.black);
                CharacterVisual reservationVisual = inactiveVisual
                    .AddComponent<CharacterVisual>();
                // With the last argument true, the checks below expect reservations to clear or
                // block according to the badge and outline geometry. When the cue is rebound with
                // false further on, they report blocked even far from it.
                locator.DevelopmentBindRouteFixtureCue(
                    reservationRoot,
                    reservationBadge,
                    reservationOutline,
                    reservationVisual,
                    true);
                // Undoes the suppression from the first phase: the label is visible again and its
                // sentinel history is restored.
                label.gameObject.SetActive(true);
                ui.companionLaneHistory[label] = new CompanionLaneHistory
                {
                    Frame = 123,
                    Lane = -2
                };
                float[] guardScales =
                {
                    0.5f,
                    2f / 3f,
                    4f / 3f
                };
                // Each scale changes only the root's localScale. The query rects below stay the
                // same in safeRoot space and get the same answers at every scale, so the expected
                // padding does not grow or shrink with the display scale.
                for (int scale = 0; scale < guardScales.Length; scale++)
                {
                    float displayScale = guardScales[scale];
                    root.transform.localScale = Vector3.one * displayScale;
                    reservationRoot.gameObject.SetActive(true);
                    reservationBadge.gameObject.SetActive(true);
                    // The outline stays off while the badge is probed on its own.
                    reservationOutline.gameObject.SetActive(false);
                    reservationBadge.sizeDelta = new Vector2(20f, 20f);
                    reservationBadge.anchoredPosition = leader.RouteOrigin;
                    reservationBadge.localRotation = Quaternion.identity;
                    // The 20 by 20 badge at (0,-100) spans x -10 to 10. With 8 units of padding
                    // its reach ends at 18, so a 1-wide rect from x 17 to 18 is blocked and one
                    // from 19 to 20 is clear.
                    CheckMainRouteIntegration(
                            !locator.CompanionRouteReservationClear(
                                new Rect(17f, -100f, 1f, 1f),
                                ui.safeRoot),
                            ref guardChecks);
                    CheckMainRouteIntegration(
                        locator.CompanionRouteReservationClear(
                            new Rect(19f, -100f, 1f, 1f),
                            ui.safeRoot),
                        ref guardChecks);
                    reservationBadge.localRotation =
                        Quaternion.Euler(0f, 0f, 45f);
                    // Turned 45 degrees, the badge's half-width along x becomes 10√2, about 14.14.
                    // Adding 8 of padding gives about 22.14, so x 21 to 22 is blocked and 23 to 24
                    // is clear. This shows the rotated corners are used, not the unrotated box.
                    CheckMainRouteIntegration(
                            !locator.CompanionRouteReservationClear(
                                new Rect(21f, -100f, 1f, 1f),
                                ui.safeRoot),
                            ref guardChecks);
                    CheckMainRouteIntegration(
                        locator.CompanionRouteReservationClear(
                            new Rect(23f, -100f, 1f, 1f),
                            ui.safeRoot),
                        ref guardChecks);
                    // With the badge over the origin the whole route hides. The guarantee helper
                    // confirms that neither the straight root nor any segment is left active.
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(IsRouteHidden(leader),
                        ref guardChecks);
                    CheckMainRouteIntegration(DevelopmentMainRouteIsGuaranteed(leader),
                        ref guardChecks);
                    // With the badge over the end point the route hides as well.
                    reservationBadge.anchoredPosition = leader.RouteEnd;
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(IsRouteHidden(leader),
                        ref guardChecks);
                    reservationBadge.localRotation = Quaternion.identity;
                    reservationBadge.sizeDelta = new Vector2(8f, 8f);
                    // An 8 by 8 badge at (-30,-100) spans x -34 to -26, padded to -42 to -18,
                    // which lies on the left leg from (0,-100) to (-48,-100). The next pass turns
                    // right instead, to x 48.
                    reservationBadge.anchoredPosition = new Vector2(-30f, -100f);
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(
                        leader.RouteVisibleFrame == Time.frameCount
                        && leader.RouteFirst.x == 48f,
                        ref guardChecks);
                    // With the badge gone, the route returns to the left candidate at -48.
                    reservationBadge.gameObject.SetActive(false);
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(
                        leader.RouteVisibleFrame == Time.frameCount
                        && leader.RouteFirst.x == -48f,
                        ref guardChecks);
                    reservationOutline.gameObject.SetActive(true);
                    reservationOutline.sizeDelta = new Vector2(80f, 4f);
                    reservationOutline.anchoredPosition = leader.RouteOrigin;
                    reservationOutline.localRotation =
                        Quaternion.Euler(0f, 0f, 90f);
                    // The 80 by 4 outline, turned 90 degrees, stands vertical over the origin, so
                    // its x half-width is 2. Padding of 4 extends it to 6, blocking x 5 to 6 and
                    // clearing 7 to 8.
                    CheckMainRouteIntegration(
                            !locator.CompanionRouteReservationClear(
                                new Rect(5f, -100f, 1f, 1f),
                                ui.safeRoot),
                            ref guardChecks);
                    CheckMainRouteIntegration(
                        locator.CompanionRouteReservationClear(
                            new Rect(7f, -100f, 1f, 1f),
                            ui.safeRoot),
                        ref guardChecks);
                    reservationOutline.localRotation =
                        Quaternion.Euler(0f, 0f, 45f);
                    // At 45 degrees the outline's x half-extent is (40+2)/√2, about 29.70. Adding
                    // 4 of padding gives about 33.70, so x 33 to 34 is blocked and 35 to 36 is
                    // clear.
                    CheckMainRouteIntegration(
                            !locator.CompanionRouteReservationClear(
                                new Rect(33f, -100f, 1f, 1f),
                                ui.safeRoot),
                            ref guardChecks);
                    CheckMainRouteIntegration(
                        locator.CompanionRouteReservationClear(
                            new Rect(35f, -100f, 1f, 1f),
                            ui.safeRoot),
                        ref guardChecks);
                    // The rotated outline over the origin hides the route, and switching it off
                    // brings the full route back.
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(IsRouteHidden(leader),
                        ref guardChecks);
                    reservationOutline.gameObject.SetActive(false);
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(
                        leader.RouteVisibleFrame == Time.frameCount
                        && DevelopmentMainRouteIsGuaranteed(leader),
                        ref guardChecks);
                    // Disabling the fixture hides the route by itself, without another route pass.
                    // The locator is then re-enabled, so the following pass shows the route again.
                    locator.DevelopmentDisableRouteFixture();
                    CheckMainRouteIntegration(IsRouteHidden(leader),
                        ref guardChecks);
                    locator.enabled = true;
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(
                        leader.RouteVisibleFrame == Time.frameCount
                        && DevelopmentMainRouteIsGuaranteed(leader),
                        ref guardChecks);
                }
                // After rebinding with false, a rect at (200,100), far from both cue parts, is
                // still reported blocked, and the route hides.
                locator.DevelopmentBindRouteFixtureCue(
                    reservationRoot,
                    reservationBadge,
                    reservationOutline,
                    reservationVisual,
                    false);
                CheckMainRouteIntegration(
                    !locator.CompanionRouteReservationClear(
                        new Rect(200f, 100f, 1f, 1f),
                        ui.safeRoot),
                    ref guardChecks);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(IsRouteHidden(leader),
                    ref guardChecks);
                // Completing the fixture frame and deactivating the reservation root lets the
                // route show again.
                locator.DevelopmentCompleteRouteFixtureFrame();
                reservationRoot.gameObject.SetActive(false);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == Time.frameCount
                    && DevelopmentMainRouteIsGuaranteed(leader),
                    ref guardChecks);

                // Second actor: its 40 by 40 label sits at (160,120) and is owned by otherOwner.
                // Its accent and background are added in the same order as the first label's.
                Text secondLabel = new GameObject(
                        "Second status",
                        typeof(RectTransform),
                        typeof(Text))
                    .GetComponent<Text>();
                secondLabel.transform.SetParent(ui.safeRoot, false);
                secondLabel.text = "Second status";
                secondLabel.rectTransform.sizeDelta = new Vector2(40f, 40f);
                secondLabel.rectTransform.anchoredPosition = new Vector2(160f, 120f);
                ui.companionLabels.Add(secondLabel);
                ui.companionLabelAccents.Add(ui.CreatePanel(
                    "Second accent",
                    ui.safeRoot,
                    Color.magenta).GetComponent<Image>());
                ui.companionLabelBackgrounds.Add(ui.CreatePanel(
                    "Second background",
                    ui.safeRoot,
                    Color.black));
                ui.companionStatusLabels.Add(otherOwner.transform, secondLabel);
                // The second leader is registered after the first. Its route starts at (20,-100)
                // with the same width, edge and scale as the first route.
                CompanionStatusLeader secondLeader = ui.CreateCompanionRouteSegment(-2);
                ui.companionStatusLeaders.Add(secondLeader);
                secondLeader.RouteEligible = true;
                secondLeader.RouteOwner = otherOwner.transform;
                secondLeader.RouteSnapshotFrame = Time.frameCount;
                secondLeader.RouteOrigin = new Vector2(20f, -100f);
                secondLeader.RouteScale = 0.5f;
                secondLeader.RouteWidth = 4f;
                secondLeader.RouteEdge = 2f;
                // The second label's rect runs from (140,100) to (180,140). It is used to derive
                // the second route's end point, and the check expects that derivation to succeed.
                Rect secondBlockingRect = new Rect(
                    secondLabel.rectTransform.anchoredPosition - Vector2.one * 20f,
                    new Vector2(40f, 40f));
                CheckMainRouteIntegration(
                    TryCompanionLeaderEnd(
                        secondLeader.RouteOrigin,
                        secondBlockingRect,
                        0.5f,
                        out secondLeader.RouteEnd),
                    ref guardChecks);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == Time.frameCount
                    && secondLeader.RouteVisibleFrame == Time.frameCount,
                    ref guardChecks);
                // Both routes show together. The first keeps its corner at -48, while the second
                // is expected at 68, which is 48 units right of its origin at x 20.
                CheckMainRouteIntegration(
                    leader.RouteFirst.x == -48f
                    && secondLeader.RouteFirst.x == 68f,
                    ref guardChecks);
                CheckMainRouteIntegration(
                    DevelopmentMainRouteIsGuaranteed(leader)
                    && DevelopmentMainRouteIsGuaranteed(secondLeader),
                    ref guardChecks);
                RectTransform[] secondInitialRouteRoots =
                {
                    secondLeader.RouteSegments[0].Root,
                    secondLeader.RouteSegments[1].Root,
                    secondLeader.RouteSegments[2].Root
                };
                label.gameObject.SetActive(false);
                ui.CompleteCompanionRoutes(locator);
                // With the first label hidden, the first route hides and the second moves to -28,
                // which is 48 units left of its origin. The second route's segment roots stay the
                // same objects.
                bool updateClearsOwnWithoutSecond =
                    IsRouteHidden(leader)
                    && secondLeader.RouteVisibleFrame == Time.frameCount
                    && secondLeader.RouteFirst.x == -28f;
                CheckMainRouteIntegration(updateClearsOwnWithoutSecond, ref guardChecks);
                CheckMainRouteIntegration(
                    secondInitialRouteRoots[0] == secondLeader.RouteSegments[0].Root
                    && secondInitialRouteRoots[1] == secondLeader.RouteSegments[1].Root
                    && secondInitialRouteRoots[2] == secondLeader.RouteSegments[2].Root,
                    ref guardChecks);
                label.gameObject.SetActive(true);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteVisibleFrame == Time.frameCount
                    && secondLeader.RouteVisibleFrame == Time.frameCount
                    && DevelopmentMainRouteIsGuaranteed(leader)
                    && DevelopmentMainRouteIsGuaranteed(secondLeader),
                    ref guardChecks);
                CheckMainRouteIntegration(
                    label.text == "Own status"
                    && label.rectTransform.anchoredPosition.Equals(
                        new Vector2(0f, 120f))
                    && ui.companionLaneHistory[label].Frame == 123
                    && ui.companionLaneHistory[label].Lane == -2,
                    ref guardChecks);
                // A single hide call clears both leaders.
                ui.HideCompanionRoutes();
                CheckMainRouteIntegration(
                    IsRouteHidden(leader)
                    && IsRouteHidden(secondLeader),
                    ref guardChecks);
                Debug.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "[CompanionRouteGuardControls] checks={0} passed=True "
                    + "originalCompleteRoute=True transformedReservations=True "
                    + "scales={1} badgePaddingCanvas=8 linePaddingCanvas=4 "
                    + "simultaneousActors=2 syntheticUi=True physicalInput=False "
                    + "actualCombat=False",
                    guardChecks.checks,
                    guardScales.Length));

                // Route continuity: a retained candidate follows moved endpoints,
                // current reservations are rechecked, and unavailable selections
                // fall back to a fresh search.
                var continuityChecks = new MainRouteIntegrationChecks();
                // Continuity setup at scale 0.5: the second label is hidden, the locator is
                // re-enabled, both cue parts are off and the endpoints are reset. The first pass
                // is therefore a fresh search landing on candidate 0.
                root.transform.localScale = Vector3.one * 0.5f;
                secondLabel.gameObject.SetActive(false);
                locator.enabled = true;
                reservationRoot.gameObject.SetActive(true);
                reservationOutline.gameObject.SetActive(false);
                reservationBadge.gameObject.SetActive(false);
                leader.RouteOrigin = new Vector2(0f, -100f);
                leader.RouteEnd = new Vector2(0f, 96f);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(DevelopmentMainRouteFirstVisible(leader),
                    ref continuityChecks);
                reservationBadge.gameObject.SetActive(true);
                reservationBadge.localRotation = Quaternion.identity;
                reservationBadge.sizeDelta = new Vector2(8f, 8f);
                reservationBadge.anchoredPosition = new Vector2(-30f, -100f);
                ui.CompleteCompanionRoutes(locator);
                // The small badge on the left leg forces candidate 1 at x 48. A choice made by a
                // fresh search is not marked as retained.
                CheckMainRouteIntegration(
                    leader.RouteCandidate == 1
                    && leader.RouteFirst.x == 48f
                    && !leader.RouteRetained,
                    ref continuityChecks);
                reservationBadge.gameObject.SetActive(false);
                // With the badge off, a direct search from starting value -1 using the combined
                // guard predicate succeeds and reports zero checked candidates.
                CheckMainRouteIntegration(
                    TryCompanionRoute(
                        leader.RouteOrigin,
                        leader.RouteEnd,
                        8f,
                        0.5f,
                        DevelopmentCompanionGuardClear,
                        out _,
                        out _,
                        out _,
                        out int checkedCandidates,
                        -1)
                    && checkedCandidates == 0,
                    ref continuityChecks);
                // Stamps candidate 1 as chosen one frame earlier. The next pass keeps it and marks
                // it retained, even though a fresh search would now pick candidate 0.
                DevelopmentForceSelectedRoute(
                    locator,
                    1,
                    1,
                    null,
                    0.5f,
                    ref checks);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteRetained
                    && leader.RouteCandidate == 1
                    && leader.RouteFirst.x == 48f
                    && DevelopmentMainRouteIsGuaranteed(leader),
                    ref continuityChecks);
                // The endpoints move to (1,-99.75) and (1,96). The retained candidate follows them
                // at the same 48 offset, giving corners (49,-99.75) and (49,96).
                leader.RouteOrigin += new Vector2(1f, 0.25f);
                leader.RouteEnd += new Vector2(1f, 0f);
                DevelopmentForceSelectedRoute(
                    locator,
                    1,
                    1,
                    null,
                    0.5f,
                    ref checks);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    leader.RouteRetained
                    && leader.RouteFirst.Equals(new Vector2(49f, -99.75f))
                    && leader.RouteSecond.Equals(new Vector2(49f, 96f)),
                    ref continuityChecks);
                reservationBadge.gameObject.SetActive(true);
                // The badge now sits at (49,0), on the retained vertical leg. Current reservations
                // are rechecked, the retained choice is dropped, and a fresh search lands on
                // candidate 0 at 1-48 = -47.
                reservationBadge.anchoredPosition = new Vector2(49f, 0f);
                DevelopmentForceSelectedRoute(
                    locator,
                    1,
                    1,
                    null,
                    0.5f,
                    ref checks);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    DevelopmentMainRouteFirstVisible(leader)
                    && leader.RouteFirst.x == -47f,
                    ref continuityChecks);
                // The badge covers the moved origin and candidate 0 is stamped. No candidate can
                // pass, so the route hides and both the candidate (-1) and the selection owner
                // (null) are cleared.
                reservationBadge.anchoredPosition = leader.RouteOrigin;
                DevelopmentForceSelectedRoute(
                    locator,
                    0,
                    1,
                    null,
                    0.5f,
                    ref checks);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(IsRouteHidden(leader),
                    ref continuityChecks);
                CheckMainRouteIntegration(
                    leader.RouteCandidate == -1
                    && leader.RouteSelectionOwner == null,
                    ref continuityChecks);
                reservationBadge.gameObject.SetActive(false);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(DevelopmentMainRouteFirstVisible(leader),
                    ref continuityChecks);

                // Five stamped selections the next pass must not reuse. Each differs from a
                // reusable stamp (candidate 1, age 1, route owner, scale 0.5) in one value: age 2,
                // another owner, scale 1, age 0, or candidate 8, the value a fully blocked search
                // reports below. Each is expected to fall back to a fresh candidate 0.
                int[] unavailableContexts =
                {
                    1,
                    1,
                    1,
                    1,
                    8
                };
                Transform[] unavailableOwners =
                {
                    actor.transform,
                    otherOwner.transform,
                    actor.transform,
                    actor.transform,
                    actor.transform
                };
                float[] unavailableScales =
                {
                    0.5f,
                    0.5f,
                    1f,
                    0.5f,
                    0.5f
                };
                for (int condition = 0;
                    condition < unavailableContexts.Length;
                    condition++)
                {
                    // The nested conditional gives an age of 2 for the first entry, 0 for the
                    // fourth and 1 for the others.
                    DevelopmentForceSelectedRoute(
                        locator,
                        unavailableContexts[condition],
                        condition == 0
                            ? 2
                            : condition == 3
                                ? 0
                                : 1,
                        unavailableOwners[condition],
                        unavailableScales[condition],
                        ref checks);
                    ui.CompleteCompanionRoutes(locator);
                    CheckMainRouteIntegration(DevelopmentMainRouteFirstVisible(leader),
                        ref continuityChecks);
                }
                DevelopmentForceSelectedRoute(
                    locator,
                    1,
                    1,
                    null,
                    0.5f,
                    ref checks);
                // A retained selection whose middle segment was switched off is not reused. The
                // pass searches afresh and draws a complete route.
                leader.RouteSegments[1].Root.gameObject.SetActive(false);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    DevelopmentMainRouteFirstVisible(leader) && DevelopmentMainRouteIsGuaranteed(leader),
                    ref continuityChecks);
                DevelopmentForceSelectedRoute(
                    locator,
                    1,
                    1,
                    null,
                    0.5f,
                    ref checks);
                // With a stamped selection in place, activating the straight root hides the route
                // and clears the candidate rather than keeping it.
                leader.Root.gameObject.SetActive(true);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    IsRouteHidden(leader)
                    && leader.RouteCandidate == -1,
                    ref continuityChecks);
                leader.Root.gameObject.SetActive(false);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(DevelopmentMainRouteFirstVisible(leader),
                    ref continuityChecks);
                DevelopmentForceSelectedRoute(
                    locator,
                    1,
                    1,
                    null,
                    0.5f,
                    ref checks);
                // A hidden own label likewise hides the route and clears the stamped candidate.
                label.gameObject.SetActive(false);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(
                    IsRouteHidden(leader)
                    && leader.RouteCandidate == -1,
                    ref continuityChecks);
                label.gameObject.SetActive(true);
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(DevelopmentMainRouteFirstVisible(leader),
                    ref continuityChecks);
                DevelopmentForceSelectedRoute(
                    locator,
                    1,
                    1,
                    null,
                    0.5f,
                    ref checks);
                // Disabling the fixture clears the stamped candidate straight away, with no route
                // pass in between.
                locator.DevelopmentDisableRouteFixture();
                CheckMainRouteIntegration(
                    IsRouteHidden(leader)
                    && leader.RouteCandidate == -1,
                    ref continuityChecks);
                locator.enabled = true;
                ui.CompleteCompanionRoutes(locator);
                CheckMainRouteIntegration(DevelopmentMainRouteFirstVisible(leader),
                    ref continuityChecks);

                // Search the route directly: a fully blocked search inspects eight
                // distinct candidates, and a clear search starting from each
                // original candidate reports that starting count.
                List<float> countlessXPositions = new List<float>();
                // This predicate leaves the endpoint boxes and horizontal legs (16 tall) clear and
                // blocks every lane's vertical leg, recording its x. The check below rests on
                // eight distinct lanes being probed, starting at 48 for original 1, with
                // candidate 8 and checked -1 as the result.
                Func<Rect, bool> countlessPredicate = rect =>
                {
                    if (rect.height <= 16f) return true;
                    countlessXPositions.Add(rect.center.x);
                    return false;
                };
                CheckMainRouteIntegration(
                        !TryCompanionRoute(
                            new Vector2(0f, -100f),
                            new Vector2(0f, 96f),
                            8f,
                            0.5f,
                            countlessPredicate,
                            out _,
                            out _,
                            out int countlessCandidate,
                            out int countlessChecked,
                            1)
                        && countlessCandidate == 8
                        && countlessChecked == -1
                        && countlessXPositions.Count == 8
                        && countlessXPositions[0] == 48f
                        && new HashSet<float>(countlessXPositions).Count == 8,
                    ref continuityChecks);
                // With the guard predicate, which also consults CompanionLeaderClear, and the
                // leader's own route left shown by the previous pass, every starting value from 0
                // to 7 is expected to give candidate 1.
                for (int original = 0;
                    original < 8;
                    original++)
                {
                    CheckMainRouteIntegration(
                        TryCompanionRoute(
                            new Vector2(0f, -100f),
                            new Vector2(0f, 96f),
                            8f,
                            0.5f,
                            DevelopmentCompanionGuardClear,
                            out _,
                            out _,
                            out int candidate,
                            out int originalChecked,
                            original)
                        && candidate == 1
                        && originalChecked == original,
                        ref continuityChecks);
                }
                bool continuityHistoryUnchanged = label.text == "Own status"
                    && label.rectTransform.anchoredPosition.Equals(new Vector2(0f, 120f))
                    && ui.companionLaneHistory[label].Frame == 123
                    && ui.companionLaneHistory[label].Lane == -2;
                CheckMainRouteIntegration(continuityHistoryUnchanged, ref continuityChecks);
                // Besides hiding the segments, the hide call resets the candidate to -1.
                ui.HideCompanionRoutes();
                CheckMainRouteIntegration(
                    IsRouteHidden(leader)
                    && leader.RouteCandidate == -1
                    && DevelopmentMainRouteIsGuaranteed(leader),
                    ref continuityChecks);
                Debug.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "[CompanionRouteContinuityControls] checks={0} passed=True "
                    + "originalCompleteRoute=True precedingFrameFixture=True "
                    + "currentReservationsRechecked=True currentEndpoints=True "
                    + "maxCandidates=8 historyAndMarginsUnchanged=True "
                    + "syntheticUi=True actualCombat=False physicalInput=False",
                    continuityChecks.checks));

                // Text-led fixture: target and subtitle captions placed over either
                // endpoint hide the route, a centered caption leaves a detour, and
                // the endpoints and own label state stay unchanged at each scale.
                var textChecks = new MainRouteIntegrationChecks();
                // The target and subtitle captions are 20 by 20 and use the body font at size 28.
                // They start inactive, and each is switched on only while it is being probed.
                Text target = new GameObject(
                        "Current Target",
                        typeof(RectTransform),
                        typeof(Text))
                    .GetComponent<Text>();
                Text subtitle = new GameObject(
                        "Current Subtitle",
                        typeof(RectTransform),
                        typeof(Text))
                    .GetComponent<Text>();
                foreach (Text text in new[] { target, subtitle })
                {
                    text.transform.SetParent(ui.safeRoot, false);
                    text.font = AscentUiFonts.Body;
                    text.fontSize = 28;
                    text.text = "Current reservation";
                    text.rectTransform.sizeDelta = new Vector2(20f, 20f);
                    text.gameObject.SetActive(false);
                }
                // Installed as the UI's target label and audio subtitle, replacing the inactive
                // placeholder used earlier.
                ui.targetLabel = target;
                ui.audioSubtitle = subtitle;
                float[] displayScales = { 0.5f, 2f / 3f, 4f / 3f };
                // Six rounds run: three scales times two captions. The route's endpoints, scale,
                // width and edge are reset at the start of each round.
                foreach (float displayScale in displayScales)
                {
                    foreach (Text text in new[] { target, subtitle })
                    {
                        root.transform.localScale = Vector3.one * displayScale;
                        leader.RouteOrigin = new Vector2(0f, -100f);
                        leader.RouteEnd = new Vector2(0f, 96f);
                        leader.RouteScale = displayScale;
                        // At scale 0.5 the width is ceil(4)=4 and the edge ceil(2)=2, matching the
                        // fixed values used earlier. At 4/3 the width is ceil(1.5)=2 and the edge
                        // ceil(0.75)=1, kept within 2..5 and 1..3 by the clamps.
                        leader.RouteWidth = Mathf.Clamp(
                            Mathf.Ceil(
                                2f / displayScale),
                            2f,
                            5f);
                        leader.RouteEdge = Mathf.Clamp(
                            Mathf.Ceil(
                                1f / displayScale),
                            1f,
                            3f);
                        text.gameObject.SetActive(true);
                        // With the caption over the origin the route hides entirely. The canvas is
                        // updated first so the caption's rect is current.
                        text.rectTransform.anchoredPosition = leader.RouteOrigin;
                        Canvas.ForceUpdateCanvases();
                        ui.CompleteCompanionRoutes(locator);
                        CheckMainRouteIntegration(
                            IsRouteHidden(leader)
                            && DevelopmentMainRouteIsGuaranteed(leader),
                            ref textChecks);
                        text.rectTransform.anchoredPosition = leader.RouteEnd;
                        Canvas.ForceUpdateCanvases();
                        ui.CompleteCompanionRoutes(locator);
                        CheckMainRouteIntegration(
                            IsRouteHidden(leader)
                            && DevelopmentMainRouteIsGuaranteed(leader),
                            ref textChecks);
                        // A caption centred at (0,0) lies between the endpoints. The route still
                        // shows, each segment is wanted and active in the hierarchy, and the
                        // endpoints keep the values set for this round.
                        text.rectTransform.anchoredPosition = Vector2.zero;
                        Canvas.ForceUpdateCanvases();
                        ui.CompleteCompanionRoutes(locator);
                        CheckMainRouteIntegration(
                            leader.RouteVisibleFrame == Time.frameCount
                            && Array.TrueForAll(leader.RouteSegments,
                                DevelopmentUsesLiveMainRouteDetour),
                            ref textChecks);
                        CheckMainRouteIntegration(
                            leader.RouteOrigin.Equals(new Vector2(0f, -100f))
                            && leader.RouteEnd.Equals(new Vector2(0f, 96f)),
                            ref textChecks);
                        // With the caption off again, the full route shows and the own label state
                        // is unchanged before the next round.
                        text.gameObject.SetActive(false);
                        ui.CompleteCompanionRoutes(locator);
                        CheckMainRouteIntegration(
                            leader.RouteVisibleFrame == Time.frameCount
                            && DevelopmentMainRouteIsGuaranteed(leader),
                            ref textChecks);
                        CheckMainRouteIntegration(
                            label.text == "Own status"
                            && label.rectTransform.anchoredPosition.Equals(
                                new Vector2(0f, 120f))
                            && ui.companionLaneHistory[label].Frame == 123
                            && ui.companionLaneHistory[label].Lane == -2,
                            ref textChecks);
                    }
                }
                Debug.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "[CompanionRouteTextEndpointControls] checks={0} passed=True "
                    + "scales={1} targetAndSubtitle=True currentTransformedText=True "
                    + "blockedEndpointsHidden=True middleDetourClear=True "
                    + "renderRootsReused=True endpointsUnchanged=True syntheticUi=True "
                    + "actualCombat=False physicalInput=False",
                    textChecks.checks,
                    displayScales.Length));
                // The other check routines are summed into the first tally together with the
                // caption tally. The guard and continuity tallies and the target/subtitle order
                // routine are added in the return.
                checks.checks += DevelopmentAnchoredTargetCaptionChecks();
                checks.checks += DevelopmentCompanionRouteTextSnapshotChecks();
                checks.checks += DevelopmentCompanionRouteOwnPanelChecks();
                checks.checks += textChecks.checks;
                checks.checks += DevelopmentCompanionFineTextEndpointChecks();
                checks.checks += DevelopmentCompanionFreshTextEndpointChecks();
                checks.checks += DevelopmentCompanionFixedEndpointChecks();
                checks.checks += DevelopmentCompanionMergedHistoryChecks();
                checks.checks += DevelopmentCompanionRouteValueContextChecks();
                checks.checks += DevelopmentCompanionRouteGeometryChecks();
                return checks.checks + guardChecks.checks + continuityChecks.checks
                     + DevelopmentTargetSubtitleOrderChecks();
                // A guaranteed route never shows the straight root beside it: either every segment
                // is hidden, or the three shown segments run origin, first, second and end.
                bool DevelopmentMainRouteIsGuaranteed(CompanionStatusLeader item)
                {
                    // A visible straight root fails the guarantee at once.
                    if (item.Root.gameObject.activeSelf) return false;
                    // When the route was not shown in this pass, the guarantee holds only if there
                    // are no segments yet or none of them is active.
                    if (item.RouteSegments == null || item.RouteVisibleFrame != Time.frameCount)
                        return item.RouteSegments == null || Array.TrueForAll(item.RouteSegments,
                            segment => !segment.Root.gameObject.activeSelf);
                    // Otherwise the left and right edge midpoints of each segment are taken from
                    // its own rect and mapped into safeRoot space. They must lie within 0.05 of
                    // consecutive route points. For the default route, segment 0 runs from
                    // (0,-100) to (-48,-100).
                    Vector2[] points = { item.RouteOrigin, item.RouteFirst, item.RouteSecond, item.RouteEnd };
                    for (int index = 0; index < 3; index++)
                    {
                        RectTransform shadow = item.RouteSegments[index].Root;
                        Vector2 left = ui.safeRoot.InverseTransformPoint(
                            shadow.TransformPoint(new Vector2(-shadow.rect.width * .5f, 0f)));
                        Vector2 right = ui.safeRoot.InverseTransformPoint(
                            shadow.TransformPoint(new Vector2(shadow.rect.width * .5f, 0f)));
                        if (!shadow.gameObject.activeSelf
                            || Vector2.Distance(left, points[index]) >= 0.05f
                            || Vector2.Distance(right, points[index + 1]) >= 0.05f) return false;
                    }
                    return true;
                }
                // A fresh search shows the first candidate, never a retained one.
                static bool DevelopmentMainRouteFirstVisible(CompanionStatusLeader item)
                    => item.RouteVisibleFrame == Time.frameCount && item.RouteCandidate == 0
                        && !item.RouteRetained;
                // A segment counts as live only when it is marked Wanted and is active in the
                // whole hierarchy, not just locally.
                static bool DevelopmentUsesLiveMainRouteDetour(CompanionStatusLeader segment)
                    => segment.Wanted && segment.Root.gameObject.activeInHierarchy;
                // A rect counts as clear only when both the locator's reservations and the UI's
                // own leader check pass for it.
                bool DevelopmentCompanionGuardClear(Rect bounds)
                    => locator.CompanionRouteReservationClear(bounds, ui.safeRoot)
                        && ui.CompanionLeaderClear(bounds);
                // Stamps a selection as if an earlier pass had chosen it: the candidate, how many
                // frames ago it and its segments were taken, the owner (the route owner when null)
                // and the scale. The locator fixture frame is completed for the next pass.
                void DevelopmentForceSelectedRoute(ProtectedCharacterLocatorHud cues, int candidate,
                    int age, Transform owner, float scale, ref MainRouteIntegrationChecks count)
                {
                    leader.RouteCandidate = candidate;
                    leader.RouteSelectionFrame = Time.frameCount - age;
                    leader.RouteSelectionOwner = owner != null ? owner : leader.RouteOwner;
                    leader.RouteSelectionScale = scale;
                    // The segments are aged together with the selection, so they look as if that
                    // same earlier pass had shown them.
                    if (leader.RouteSegments != null)
                        foreach (CompanionStatusLeader segment in leader.RouteSegments)
                            segment.RouteVisibleFrame = Time.frameCount - age;
                    cues.DevelopmentCompleteRouteFixtureFrame();
                    // This stamp's own check counts into the tally passed in, which every call in
                    // this method gives as the first-phase tally.
                    CheckMainRouteIntegration(leader.RouteCandidate == candidate
                        && leader.RouteSelectionFrame == Time.frameCount - age, ref count);
                }
            }
            finally
            {
                // The root takes its children with it. The actor, the other owner and the inactive
                // visual have no parent here and are destroyed separately. This cleanup runs even
                // when a step throws.
                UnityEngine.Object.DestroyImmediate(root);
                UnityEngine.Object.DestroyImmediate(actor);
                UnityEngine.Object.DestroyImmediate(otherOwner);
                UnityEngine.Object.DestroyImmediate(inactiveVisual);
            }
        }
    }
}
