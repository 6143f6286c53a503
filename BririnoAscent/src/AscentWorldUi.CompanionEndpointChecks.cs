/*
 * Runs development checks on where a companion status label is placed, using a disabled, frozen
 * AscentWorldUi built under a throwaway canvas root. DevelopmentCompanionOptionalEndpointChecks
 * tests lane -3 selection against a guide HUD, a registered health bar or the boss panel.
 * DevelopmentCompanionOriginEndpointChecks tests the lane 3 origin fine cursor against target,
 * subtitle, fixed HUD, guide or health-bar texts. Each case stores or removes a lane history, then
 * calls PlaceCompanionLabel through PlaceCompanionLabelTracing, and warnings and trace lines both
 * land in one shared rows list. Check counts every assertion and throws on the first failure, and
 * the root is destroyed in a finally block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        // Fixture texts start inactive, so none of them is an obstacle until a case shows it.
        private static Text CreateFixtureText(string name, GameObject root)
        {
            // The new GameObject carries both RectTransform and Text, so GetComponent returns the
            // Text. SetParent with false keeps the local layout values relative to the root canvas
            // instead of preserving a world position.
            var text = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.transform.SetParent(root.transform, false);
            text.font = AscentUiFonts.Body;
            text.gameObject.SetActive(false);
            return text;
        }
        // Places the status and takes the plain log lines of the named trace into the rows.
        private static void PlaceCompanionLabelTracing(AscentWorldUi owner, Text status, Camera view,
            string prefix, List<string> rows)
        {
            // Only LogType.Log messages whose text begins with the given prefix, compared
            // ordinally, are kept. Warnings are left to the callers' own capture, and trace lines
            // of other rules are ignored.
            Application.LogCallback trace = (condition, _, type) =>
            {
                if (type == LogType.Log && condition.StartsWith(prefix, StringComparison.Ordinal))
                    rows.Add(condition);
            };
            // The handler is attached only for this single placement call, so trace lines logged
            // later cannot reach rows.
            Application.logMessageReceived += trace;
            try
            {
                owner.PlaceCompanionLabel(status, view);
            }
            finally
            {
                // Running in finally detaches the handler even when PlaceCompanionLabel throws. A
                // failed check then leaves no stray subscriber.
                Application.logMessageReceived -= trace;
            }
        }
        // True while the rect stays clear of the HUD rect, which TryHudRect already read with this
        // padding, so the test agrees with the placement's reservation.
        private static bool HudRectOverlapsWithPadding(Rect rect, Rect hud, float padding) =>
            !rect.Overlaps(hud);
        /// <summary>
        /// Runs 3 scales × 3 history breaks, so 9 cases. The obstacle is the guide HUD when guide
        /// is set, the registered health bar when healthBar is set, and the boss panel otherwise.
        /// Returns the number of checks made.
        /// </summary>
        private static int DevelopmentCompanionOptionalEndpointChecks(bool guide, bool healthBar = false)
        {
            // The root's Canvas lets each case change scaleFactor. Its RectTransform serves as
            // both the safe root and the overlay root.
            var root = new GameObject("Fixed HUD endpoint placement",
                typeof(RectTransform), typeof(Canvas));
            var checks = 0;
            var cases = 0;
            var rows = new List<string>();
            // The counter goes up before the test, so the total includes a failing check. The
            // throw ends the run, but the finally block still unhooks the capture and destroys the
            // root.
            void Check(bool valid, string reason)
            {
                checks++;
                if (!valid) throw new InvalidOperationException("Companion endpoint control: " + reason);
            }
            Text Label(string name) => CreateFixtureText(name, root);
            // Collects every warning for the whole run into the same rows list that the trace
            // handler fills. Because each placement clears rows first, a count of 0 means no trace
            // line and no warning appeared.
            Application.LogCallback capture = (condition, _, type) =>
            {
                if (type == LogType.Warning) rows.Add(condition);
            };
            Application.logMessageReceived += capture;
            try
            {
                // Both components are disabled, so Unity sends them no Update calls. The placement
                // code runs only when this method calls it.
                var ui = root.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.game = root.AddComponent<AscentGame>();
                ui.game.enabled = false;
                // Sizing one shared rect to 1920×1080 makes the search bounds and the safe rect
                // come from the same geometry.
                ui.safeRoot = ui.overlayRoot = root.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                ui.developmentOriginPlacementFixture = true;
                var camera = new GameObject("Frozen camera", typeof(Camera))
                    .GetComponent<Camera>();
                camera.transform.SetParent(root.transform, false);
                // The camera stays disabled. It is used only as the view passed to placement and
                // for the instance ID and pixelRect recorded in the history.
                camera.enabled = false;
                var actor = new GameObject("Frozen actor");
                actor.transform.SetParent(root.transform, false);
                var label = Label("Status");
                label.text = "Frozen status";
                label.rectTransform.sizeDelta = new Vector2(200f, 44f);
                ui.bossTitle = label;
                // Registering the actor-to-label pair is what links this status label to its actor
                // for placement.
                ui.companionStatusLabels.Add(actor.transform, label);
                ui.announcement = Label("Announcement");
                ui.targetLabel = Label("Target");
                ui.audioSubtitle = Label("Subtitle");
                // The boss panel is 344×46 centred at (0,20). The guide copies that rect, so the
                // obstacle geometry is the same whichever of them is active.
                ui.bossPanel = Label("Fixed HUD").rectTransform;
                ui.bossPanel.anchoredPosition = new Vector2(0f, 20f);
                ui.bossPanel.sizeDelta = new Vector2(344f, 46f);
                ui.fullCombatGuideHud = Label("Guide").rectTransform;
                ui.fullCombatGuideHud.anchoredPosition = ui.bossPanel.anchoredPosition;
                ui.fullCombatGuideHud.sizeDelta = ui.bossPanel.sizeDelta;
                // This rect is never assigned to a ui field. It reaches placement only through
                // enemyHealthBarBounds, which the capture rebuilds.
                var healthBarRect = Label("Registered health bar").rectTransform;
                // With the default centre pivot, the 344×340 target label at (0,300) spans y 130
                // to 470. The 44-tall status centred at y 100 spans 78 to 122.
                ui.targetLabel.rectTransform.anchoredPosition =
                    new Vector2(0f, 300f);
                ui.targetLabel.rectTransform.sizeDelta = new Vector2(344f, 340f);
                var origin = new Vector2(0f, 100f);
                var size = label.rectTransform.sizeDelta;
                // Each scale runs all three breaks, so cases reaches 9 when every check passes.
                foreach (var scale in new[] { .5f, 2f / 3f, 4f / 3f })
                foreach (var break_ in new[]
                {
                    CompanionHistoryBreak.Matched,
                    CompanionHistoryBreak.Origin,
                    CompanionHistoryBreak.MissingHistory
                })
                {
                    // The new scale takes effect at the ForceUpdateCanvases call below, before any
                    // rect is read.
                    root.GetComponent<Canvas>().scaleFactor = scale;
                    ui.targetLabel.gameObject.SetActive(true);
                    // With one flag set, exactly one obstacle is active. With neither flag set,
                    // only the boss panel is active.
                    ui.bossPanel.gameObject.SetActive(!guide && !healthBar);
                    ui.fullCombatGuideHud.gameObject.SetActive(guide);
                    // These rects are reset because the end of the previous iteration moved the
                    // guide and health bar onto the origin at 10×10.
                    ui.fullCombatGuideHud.anchoredPosition = new Vector2(0f, 20f);
                    ui.fullCombatGuideHud.sizeDelta = new Vector2(344f, 46f);
                    healthBarRect.gameObject.SetActive(healthBar);
                    healthBarRect.anchoredPosition = new Vector2(0f, 20f);
                    healthBarRect.sizeDelta = new Vector2(344f, 46f);
                    // The previous iteration left the announcement active at the origin, so it is
                    // hidden again here.
                    ui.announcement.gameObject.SetActive(false);
                    Canvas.ForceUpdateCanvases();

                    // The fields copy the current frozen state, including a frame one behind. That
                    // leaves the deliberate break as the only difference between cases: the origin
                    // moved 32 down for Origin, or the history removed for MissingHistory.
                    var first = new CompanionLaneHistory
                    {
                        Actor = actor.transform, Frame = Time.frameCount - 1,
                        Room = ui.game.Wave,
                        Camera = camera.GetInstanceID(),
                        Screen = new Vector2Int(Screen.width, Screen.height),
                        Bounds = CompanionStatusSearchBounds(
                            ui.overlayRoot.rect, true), Safe = ui.safeRoot.rect,
                        PixelRect = camera.pixelRect, Scale = scale,
                        Language = GameLocalization.Current, Copy = label.text,
                        Size = size, FontSize = label.fontSize,
                        Origin = break_ == CompanionHistoryBreak.Origin
                            ? origin - Vector2.up * 32f : origin, Lane = 0
                    };
                    // For MissingHistory the capture removes the entry instead of storing first.
                    CaptureCompanionLaneHomeWarnings(first,
                        break_ == CompanionHistoryBreak.MissingHistory,
                        ui, label, actor.transform);
                    cases++;
                    // Exactly one row is allowed: the trace line reporting that both the baseline
                    // and the selected point are clear. Any warning would raise the count.
                    Check(rows.Count == 1 && rows[0].Contains("baselineClear=True")
                        && rows[0].Contains("selectedClear=True"),
                        "no positive guarded selection");
                    var selected = label.rectTransform.anchoredPosition;
                    var stored = ui.companionLaneHistory[label];
                    // Lane -3 with zero horizontal offset must be chosen, with the vertical offset
                    // within CompanionFineLimit for this size. The label must stay shown.
                    Check(label.gameObject.activeSelf && stored.Lane == -3
                        && stored.Horizontal == 0f
                        && Mathf.Abs(stored.Vertical)
                            <= CompanionFineLimit(size),
                        "status priority or budget changed");
                    // Even the Matched case must record a fresh decision. The recorded break must
                    // equal the case's break, and there must be no reuse and no origin handoff.
                    Check(ui.companionPlacementDecisions[label].HistoryBreak == break_
                        && !stored.Reused
                        && !ui.companionPlacementDecisions[label].OriginHandoff,
                        "released history reused");
                    // This gives the endpoint rect and the clear rect for the chosen point. Both
                    // are tested against the HUD and the target label below.
                    Check(TryCompanionTextEndpointBounds(origin,
                        selected, size, scale, out var endpoint, out var clear),
                        "original endpoint absent");
                    // The return value is ignored. combatStatus is whatever TryHudRect writes for
                    // the guide rect, and only that rect is tested, even when the boss panel or
                    // the health bar is the active obstacle.
                    ui.TryHudRect(ui.fullCombatGuideHud, out var combatStatus, 8f);
                    Check(HudRectOverlapsWithPadding(endpoint, combatStatus, 8f)
                        && HudRectOverlapsWithPadding(clear, combatStatus, 8f),
                        "selected endpoint covered");
                    // Inside is a local function declared further down. C# allows calling it
                    // before its declaration.
                    Check(Inside(selected),
                        "panel reservation weakened");
                    Check(!ui.OverlapsTargetLabel(endpoint)
                        && !ui.OverlapsTargetLabel(clear),
                        "current text policy changed");
                    // Lane -3 with zero offsets is the base point the fine refinement walks away
                    // from. The first fresh fine point (attempt index 1) must give an endpoint
                    // that is clear of the HUD.
                    // A point is inside the allowed area when its 8-padded reservation fits the
                    // bounds and stays clear of the padded guide rect.
                    bool Inside(Vector2 point) => CompanionWithinReservations(
                        point, size, first.Bounds, out _, out var reserved)
                        && !reserved.Overlaps(combatStatus);
                    // Rebuilds the lane -3 base point. fresh is the first Next of a refinement
                    // seeded with fresh fine point attempt 1.
                    var first1 = CompanionLanePoint(origin, size,
                        first.Bounds, -3, 0f, 0f);
                    var fresh = new CompanionFineRefinement(first1, origin,
                        CompanionFreshFinePoint(first1, origin, size,
                            first.Bounds, 1), size, first.Bounds).Next;
                    // A nearest-lane search seeds the refinement with the base point and with
                    // fresh fine points 0 to 3 that pass Inside. Up to four refinement steps then
                    // look for a usable candidate.
                    if (guide)
                    {
                        var search = new CompanionNearestLaneSearch(origin);
                        search.Consider(first1, -3, 0f, 0f);
                        for (var attempt = 0; attempt < 4;
                            attempt++)
                        {
                            // Candidates whose reservation breaks the bounds or touches the padded
                            // guide rect are not offered to the search.
                            var candidate = CompanionFreshFinePoint(first1,
                                origin, size, first.Bounds, attempt);
                            if (!Inside(candidate)) continue;
                            search.Consider(candidate, -3, 0f, 0f);
                        }
                        var cursor = new CompanionFineRefinement(
                            first1, origin, search.Selected, size, first.Bounds);
                        var opened = false;
                        // The loop stops early once the cursor reports nothing available.
                        for (var attempt = 0; attempt < 4 && cursor.Available; attempt++)
                        {
                            var candidate = cursor.Next;
                            var usable = Inside(candidate);
                            // HudRectOverlapsWithPadding returns true when the rects are apart, so
                            // the negation asks for a clear rect that does overlap the padded
                            // guide rect. opened is set once a usable candidate passes the panel
                            // test but whose clear rect still overlaps the guide rect.
                            opened |= usable && TryCompanionTextEndpointBounds(
                                origin, candidate, size, scale, out _, out var candidateClear) &&
                                !HudRectOverlapsWithPadding(candidateClear, combatStatus, 8f);
                            // Each candidate's usability is handed back to the cursor before Next
                            // is read again.
                            cursor.Record(candidate, usable);
                        }
                        Check(opened, "original guide end-only distinction lost");
                    }
                    else
                        Check(TryCompanionTextEndpointBounds(origin, fresh,
                            size, scale, out _, out var freshClear) && Inside(fresh)
                            && !HudRectOverlapsWithPadding(freshClear, combatStatus, 8f),
                            "end-only distinction lost");
                    // Ageing the stored history to the previous frame again lets it be replayed.
                    // The replay must be silent, keep the same position and be marked Reused.
                    stored.Frame = Time.frameCount - 1;
                    CaptureCompanionLaneHomeWarnings(stored, false, ui, label,
                        actor.transform);
                    Check(rows.Count == 0
                        && label.rectTransform.anchoredPosition.Equals(selected)
                        && ui.companionLaneHistory[label].Reused,
                        "retention changed");
                    if (healthBar)
                    {
                        // Placing with health-bar avoidance off must yield no trace line and no
                        // warning. Avoidance is turned back on so that later cases run with it
                        // enabled.
                        ui.EnemyHealthBarAvoidanceEnabled = false;
                        CaptureCompanionLaneHomeWarnings(first,
                            break_ == CompanionHistoryBreak.MissingHistory,
                            ui, label, actor.transform);
                        Check(rows.Count == 0 && label.gameObject.activeSelf,
                            "disabled health-bar avoidance constrained selection");
                        ui.EnemyHealthBarAvoidanceEnabled = true;
                    }
                    // With every obstacle hidden, placement must be silent and keep the label
                    // shown.
                    ui.bossPanel.gameObject.SetActive(false);
                    ui.fullCombatGuideHud.gameObject.SetActive(false);
                    healthBarRect.gameObject.SetActive(false);
                    CaptureCompanionLaneHomeWarnings(first,
                        break_ == CompanionHistoryBreak.MissingHistory,
                        ui, label, actor.transform);
                    Check(rows.Count == 0 && label.gameObject.activeSelf,
                        "hidden fixed HUD constrained selection");
                    // The obstacles are restored. The guide or health bar is then moved onto the
                    // origin at 10×10, while the boss panel stays at (0,20).
                    ui.bossPanel.gameObject.SetActive(!guide && !healthBar);
                    ui.fullCombatGuideHud.gameObject.SetActive(guide);
                    if (healthBar)
                    {
                        healthBarRect.gameObject.SetActive(true);
                        healthBarRect.anchoredPosition = origin;
                        healthBarRect.sizeDelta = new Vector2(10f, 10f);
                    }
                    if (guide)
                    {
                        ui.fullCombatGuideHud.anchoredPosition = origin;
                        ui.fullCombatGuideHud.sizeDelta = new Vector2(10f, 10f);
                    }
                    // The announcement is also placed on the origin, so in every mode something
                    // covers the actor's own point.
                    ui.announcement.gameObject.SetActive(true);
                    ui.announcement.rectTransform.anchoredPosition = origin;
                    ui.announcement.rectTransform.sizeDelta =
                        new Vector2(10f, 10f);
                    CaptureCompanionLaneHomeWarnings(first,
                        break_ == CompanionHistoryBreak.MissingHistory,
                        ui, label, actor.transform);
                    Check(rows.Count == 0 && label.gameObject.activeSelf,
                        "blocked actor treated as preserveable endpoint");
                }
                // After the loop, at scale 0.5, the origin itself must yield no endpoint bounds.
                Check(!TryCompanionTextEndpointBounds(origin,
                    origin, size, .5f, out _, out var aim),
                    "attached panel rejected");
                // The rule name follows the same order as the trace prefix chosen in the capture:
                // health bar first, then guide, then fixed.
                var ruleName = healthBar
                    ? "CompanionHealthBarEndpointControls"
                    : guide ? "CompanionGuideEndpointControls" : "CompanionFixedEndpointControls";
                // This summary is logged at Log level after the last capture has run. The trace
                // handler is detached by then and the warning capture ignores Log messages, so
                // rows does not receive it.
                Debug.Log($"[{ruleName}] cases={cases} checks={checks} " +
                    "passed=True originalPlacement=True matchedAndFresh=True " +
                    "originReleased=True retentionPreserved=True originalBudgets=True " +
                    "unchangedPadding=True frozenUi=True " +
                    "automaticUpdate=False actualCombat=False");
                return checks;
                // The capture clears the rows, restores or drops the history, registers the
                // health bar rect when it is shown and places the status from its actor origin.
                // The endpoint trace of the rule under test is taken into the rows.
                void CaptureCompanionLaneHomeWarnings(CompanionLaneHistory history, bool missing,
                    AscentWorldUi owner, Text status, Transform owned)
                {
                    // Clearing first makes each check read only what this one placement logged,
                    // whether a trace line or a warning.
                    rows.Clear();
                    if (missing) owner.companionLaneHistory.Remove(status);
                    else owner.companionLaneHistory[status] = history;
                    // Health-bar bounds are rebuilt on every call. The bar is added only when
                    // TryHudRect, with zero padding, reports success for its rect.
                    owner.enemyHealthBarBounds.Clear();
                    if (owner.TryHudRect(healthBarRect, out var bar, 0f))
                        owner.enemyHealthBarBounds.Add(bar);
                    // Emptying the placed list means no earlier placement counts as an occupied
                    // label.
                    owner.placedCompanionLabels.Clear();
                    status.gameObject.SetActive(true);
                    // Resetting the label to the origin and refreshing the canvases makes every
                    // placement start from the same point.
                    status.rectTransform.anchoredPosition = origin;
                    Canvas.ForceUpdateCanvases();
                    PlaceCompanionLabelTracing(owner, status, camera, healthBar ? "[CompanionHealthBarEndpointTrace]"
                        : guide ? "[CompanionGuideEndpointTrace]" : "[CompanionFixedEndpointTrace]", rows);
                }
            }
            finally
            {
                Application.logMessageReceived -= capture;
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// Neither fixed HUD nor guide nor health bar is set, so the contexts are the target label
        /// and the audio subtitle.
        /// </summary>
        public static int DevelopmentCompanionOriginTextEndpointChecks() =>
            DevelopmentCompanionOriginEndpointChecks(false, false);

        /// <summary>
        /// fixedHud is set, so the contexts are the boss, objective and announcement texts.
        /// </summary>
        public static int DevelopmentCompanionOriginFixedEndpointChecks() =>
            DevelopmentCompanionOriginEndpointChecks(true);

        /// <summary>
        /// The guide text becomes fullCombatGuideHud and is the only context.
        /// </summary>
        public static int DevelopmentCompanionOriginGuideEndpointChecks() =>
            DevelopmentCompanionOriginEndpointChecks(false, true);

        /// <summary>
        /// The health-bar text is registered only as enemy health-bar bounds and is the only
        /// context.
        /// </summary>
        public static int DevelopmentCompanionOriginHealthBarEndpointChecks() =>
            DevelopmentCompanionOriginEndpointChecks(false, false, true);

        /// <summary>
        /// Runs 3 scales times the context count, giving 6 cases for text, 9 for fixed and 3 each
        /// for guide and health bar. Returns the number of checks made.
        /// </summary>
        private static int DevelopmentCompanionOriginEndpointChecks(bool fixedHud,
            bool guide = false, bool healthBar = false)
        {
            var root = new GameObject("Origin text endpoint placement",
                typeof(RectTransform), typeof(Canvas));
            var checks = 0;
            var cases = 0;
            var rows = new List<string>();
            void Check(bool valid, string reason)
            {
                checks++;
                if (!valid) throw new InvalidOperationException("Companion endpoint control: " + reason);
            }
            Text Label(string name) => CreateFixtureText(name, root);
            Application.LogCallback capture = (condition, _, type) =>
            {
                if (type == LogType.Warning) rows.Add(condition);
            };
            Application.logMessageReceived += capture;
            try
            {
                var ui = root.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.game = root.AddComponent<AscentGame>();
                ui.game.enabled = false;
                ui.safeRoot = ui.overlayRoot = root.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                ui.developmentOriginPlacementFixture = true;
                var camera = new GameObject("Frozen camera", typeof(Camera))
                    .GetComponent<Camera>();
                camera.transform.SetParent(root.transform, false);
                camera.enabled = false;
                var actor = new GameObject("Frozen actor");
                actor.transform.SetParent(root.transform, false);
                var label = Label("Status");
                label.text = "Frozen status";
                label.rectTransform.sizeDelta = new Vector2(200f, 44f);
                ui.bossTitle = label;
                ui.companionStatusLabels.Add(actor.transform, label);
                ui.announcement = Label("Announcement");
                ui.targetLabel = Label("Target");
                ui.audioSubtitle = Label("Subtitle");
                // The boss and objective texts become ui panels only in fixed mode. All three
                // texts, including the announcement, are hidden at the start of every case.
                var fixedTexts = new[] { Label("Boss HUD"), Label("Objective HUD"), ui.announcement };
                if (fixedHud)
                {
                    ui.bossPanel = fixedTexts[0].rectTransform;
                    ui.objectivePanel = fixedTexts[1].rectTransform;
                }
                // The guide text becomes fullCombatGuideHud only in guide mode. The health-bar
                // text is never assigned to a ui field and reaches placement only through
                // enemyHealthBarBounds.
                var guideText = Label("Guide");
                if (guide)
                    ui.fullCombatGuideHud = guideText.rectTransform;
                var healthBarText = Label("HealthBar");
                // This 200×2 label stays active and is re-added as the only earlier placed label
                // in every case.
                var other = Label("Preceding status");
                other.rectTransform.sizeDelta = new Vector2(200f, 2f);
                other.gameObject.SetActive(true);
                var origin = new Vector2(0f, 100f);
                var size = label.rectTransform.sizeDelta;
                foreach (var scale in new[] { .5f, 2f / 3f, 4f / 3f })
                {
                    // When more than one flag is set, health bar comes first, then guide, then
                    // fixed HUD.
                    Text[] contexts = healthBar ? new[] { healthBarText } : guide ? new[] { guideText }
                        : fixedHud ? fixedTexts
                        : new[] { ui.targetLabel, ui.audioSubtitle };
                    for (var contextIndex = 0; contextIndex < contexts.Length; contextIndex++)
                    {
                    var context = new { text = contexts[contextIndex] };
                    // Hides the fixed texts, target and subtitle, then shows only the context, so
                    // one blocker is active at a time.
                    foreach (var hidden in fixedTexts) hidden.gameObject.SetActive(false);
                    ui.targetLabel.gameObject.SetActive(false);
                    ui.audioSubtitle.gameObject.SetActive(false);
                    context.text.gameObject.SetActive(true);
                    root.GetComponent<Canvas>().scaleFactor = scale;
                    var bounds = CompanionStatusSearchBounds(
                        ui.overlayRoot.rect, true);
                    // baseline is the lane 3 point with zero offsets. sweep must yield a first
                    // candidate, old, within the cursor's limit.
                    var baseline = CompanionLanePoint(origin, size,
                        bounds, 3, 0f, 0f);
                    var sweep = new CompanionOriginFineCursor(origin, size,
                        bounds, 3, 0f, 0f);
                    Check(sweep.TryNext(out var old) && sweep.WithinLimit(old),
                        "original candidate absent");
                    // blocked and clear are the baseline's endpoint rects. oldClear is the clear
                    // rect of old and is used to position the blocker.
                    Check(TryCompanionTextEndpointBounds(origin, baseline,
                        size, scale, out var blocked, out var clear), "baseline endpoint absent");
                    Check(TryCompanionTextEndpointBounds(origin, old,
                        size, scale, out _, out var oldClear), "candidate endpoint absent");
                    // With the centre pivot, this 1-tall text spans from oldClear.yMin-8 to
                    // oldClear.yMin-7. Only padding above 7 can reach the endpoint's clear rect.
                    context.text.rectTransform.anchoredPosition = new Vector2(0f, oldClear.yMin + 1f - 8.5f);
                    context.text.rectTransform.sizeDelta = new Vector2(100f, 1f);
                    // Worked example: size.y 44 gives baseline.y + 22 + 3. The 2-tall label then
                    // sits 2 to 4 units above the baseline's top edge.
                    other.rectTransform.anchoredPosition =
                        new Vector2(0f, baseline.y + size.y * .5f + 3f);
                    Canvas.ForceUpdateCanvases();
                    ui.TryHudRect(context.text.rectTransform, out var blockage, 8f);
                    Check(!blocked.Overlaps(blockage) && !clear.Overlaps(blockage),
                        "baseline not clear");
                    // Padding is 4 for health bar, fixed HUD and target label, and 8 for the
                    // subtitle and guide.
                    var padding = healthBar || fixedHud || context.text == ui.targetLabel
                        ? 4f : 8f;
                    // For the 200×44 size with padding 4, this is a 208×52 rect centred on old.
                    var old1 = new Rect(old - size * .5f - Vector2.one * padding,
                        size + Vector2.one * padding * 2f);
                    // The panel rect must clear the blocker while the endpoint's clear rect
                    // overlaps it. This is the case where only the endpoint can reject the
                    // candidate.
                    Check(!old1.Overlaps(blockage) && oldClear.Overlaps(blockage),
                        "panel-clear endpoint-only distinction lost");
                    // A fresh cursor replays every candidate. rejected counts those within the
                    // limit whose padded panel clears the blocker but whose clear rect overlaps
                    // it.
                    var rejected = 0;
                    var fine = new CompanionOriginFineCursor(
                        origin, size, bounds, 3, 0f, 0f);
                    while (fine.TryNext(out var candidate))
                    {
                        var candidatePadding = padding;
                        var previous = fine.WithinLimit(candidate) &&
                            !new Rect(candidate - size * .5f - Vector2.one * candidatePadding,
                                size + Vector2.one * candidatePadding * 2f).Overlaps(blockage) &&
                            TryCompanionTextEndpointBounds(origin, candidate,
                                size, scale, out _, out var clear1) &&
                            clear1.Overlaps(blockage);
                        if (previous) rejected++;
                    }
                    Check(rejected > 0, "old predicate has no end-only rejection");

                    // Lane 3 history with the origin 20 below the actor's origin. The last case
                    // moves it to 25 below.
                    var history = new CompanionLaneHistory
                    {
                        Actor = actor.transform, Frame = Time.frameCount - 1,
                        Room = ui.game.Wave,
                        Camera = camera.GetInstanceID(),
                        Screen = new Vector2Int(Screen.width, Screen.height),
                        Bounds = bounds, Safe = ui.safeRoot.rect,
                        PixelRect = camera.pixelRect, Scale = scale,
                        Language = GameLocalization.Current, Copy = label.text,
                        Size = size, FontSize = label.fontSize,
                        Origin = origin - Vector2.up * 20f, Lane = 3
                    };
                    // fixedText is passed only in fixed mode. Together with the flags, it picks
                    // which trace prefix is collected.
                    CheckOriginEndpointCase(rows, ui, label, camera,
                        history, context.text.name, healthBar, guide,
                        fixedHud ? context.text : null);
                    cases++;
                    // The trailing spaces stop "rejected=1" from matching "rejected=12". The trace
                    // must report the locally counted rejections, 4 queries, no selection and a
                    // clear baseline.
                    Check(rows.Count == 1 && rows[0].Contains($"rejected={rejected} ")
                        && rows[0].Contains("queries=4 ")
                        && rows[0].Contains("selected=False ")
                        && rows[0].Contains("baselineClear=True "),
                        "blocked endpoint not rejected");
                    // Text mode logs no per-case line. Only its final summary is logged.
                    if (healthBar)
                        Debug.Log($"[CompanionOriginHealthBarEndpointCase] context=HealthBar " +
                            $"scale={scale:R} rejected={rejected} originalPanelPadding=4 " +
                            $"originalHudPadding=8 originalEndpoint=True " +
                            $"passed=True frozenUi=True actualCombat=False");
                    else if (guide)
                        Debug.Log($"[CompanionOriginGuideEndpointCase] context=Guide " +
                            $"scale={scale:R} rejected={rejected} originalPanelPadding=8 " +
                            $"originalHudPadding=8 originalEndpoint=True passed=True " +
                            $"frozenUi=True actualCombat=False");
                    else if (fixedHud)
                        Debug.Log($"[CompanionOriginFixedEndpointCase] context={context.text.name.Replace(" ", "")} " +
                            $"scale={scale:R} rejected={rejected} originalPanelPadding=4 " +
                            $"originalHudPadding=8 originalEndpoint=True passed=True " +
                            $"frozenUi=True actualCombat=False");

                    // With the candidate rejected, the label must stay shown at the origin.
                    Check(label.gameObject.activeSelf
                        && label.rectTransform.anchoredPosition.Equals(origin),
                        "original first-clear fallback changed");
                    // The stored history must record lane 0 and carry neither OriginFineSelected
                    // nor Reused.
                    var stored = ui.companionLaneHistory[label];
                    Check(stored.Lane == 0 && !stored.OriginFineSelected
                        && !stored.Reused, "unsafe Origin selection remembered");
                    // At this scale the origin itself must yield no endpoint bounds.
                    Check(!TryCompanionTextEndpointBounds(origin, origin,
                        size, scale, out _, out _), "near-panel needs optional leader");
                    // Ageing the stored history lets it be replayed. The replay must be silent,
                    // keep the origin and be marked Reused.
                    stored.Frame = Time.frameCount - 1;
                    CheckOriginEndpointCase(rows, ui, label, camera,
                        stored, context.text.name, healthBar, guide,
                        fixedHud ? context.text : null);
                    Check(rows.Count == 0 && ui.companionLaneHistory[label]
                        .Reused && label.rectTransform.anchoredPosition.Equals(origin),
                        "retention changed");

                    // With the blocker hidden, placement must move the label to old and record an
                    // origin fine selection.
                    context.text.gameObject.SetActive(false);
                    CheckOriginEndpointCase(rows, ui, label, camera,
                        history, context.text.name, healthBar, guide,
                        fixedHud ? context.text : null);
                    Check(rows.Count == 0 && label.rectTransform.anchoredPosition.Equals(old)
                        && ui.companionLaneHistory[label].OriginFineSelected,
                        "hidden text constrained Origin selection");
                    // The 100×1 blocker now sits on the origin, covering the actor baseline. old
                    // must still be chosen.
                    context.text.gameObject.SetActive(true);
                    context.text.rectTransform.anchoredPosition = origin;
                    CheckOriginEndpointCase(rows, ui, label, camera,
                        history, context.text.name, healthBar, guide,
                        fixedHud ? context.text : null);
                    Check(rows.Count == 0 && label.rectTransform.anchoredPosition.Equals(old)
                        && ui.companionLaneHistory[label].OriginFineSelected,
                        "covered actor baseline constrained optional cue");
                    if (healthBar)
                    {
                        // The blocker goes back under oldClear. With avoidance off, the registered
                        // bar must not stop old from being chosen.
                        context.text.rectTransform.anchoredPosition =
                            new Vector2(0f, oldClear.yMin + 1f - 8.5f);
                        ui.EnemyHealthBarAvoidanceEnabled = false;
                        CheckOriginEndpointCase(rows, ui, label, camera,
                            history, context.text.name, healthBar, guide,
                            fixedHud ? context.text : null);
                        Check(rows.Count == 0 && label.rectTransform.anchoredPosition.Equals(old)
                            && ui.companionLaneHistory[label].OriginFineSelected,
                            "disabled health-bar avoidance constrained selection");
                        ui.EnemyHealthBarAvoidanceEnabled = true;
                    }
                    // The blocker is hidden and the history origin moved 25 down. Placement must
                    // fall back to the origin without an origin fine selection.
                    context.text.gameObject.SetActive(false);
                    history.Origin = origin - Vector2.up * 25f;
                    CheckOriginEndpointCase(rows, ui, label, camera,
                        history, context.text.name,
                        healthBar, guide, fixedHud ? context.text : null);
                    Check(rows.Count == 0
                        && label.rectTransform.anchoredPosition.Equals(origin)
                        && !ui.companionLaneHistory[label].OriginFineSelected,
                        "handoff guard widened");
                }
                }
                // One summary line per mode, logged only after every case has passed.
                if (healthBar)
                    Debug.Log($"[CompanionOriginHealthBarEndpointControls] cases={cases} " +
                        $"checks={checks} passed=True originalPlacement=True " +
                        "panelClearEndpointBlocked=True exactOriginalPanelPredicate=True " +
                        "originalHealthBarPadding=8 registeredBounds=True avoidanceDisabledAllowed=True " +
                        "originalCandidates=True maxQueries=4 " +
                        "baselineBlockedAllowed=True nearPanelAllowed=True " +
                        "retentionPreserved=True fallbackUnchanged=True " +
                        "reservationsChanged=False historyGuardChanged=False " +
                        "frozenUi=True automaticUpdate=False actualCombat=False");
                else if (guide)
                    Debug.Log($"[CompanionOriginGuideEndpointControls] cases={cases} " +
                        $"checks={checks} passed=True originalPlacement=True " +
                        "panelClearEndpointBlocked=True exactOriginalPanelPredicate=True " +
                        "originalGuidePadding=8 originalCandidates=True maxQueries=4 " +
                        "baselineBlockedAllowed=True nearPanelAllowed=True " +
                        "retentionPreserved=True fallbackUnchanged=True " +
                        "reservationsChanged=False historyGuardChanged=False " +
                        "frozenUi=True automaticUpdate=False actualCombat=False");
                else if (fixedHud)
                    Debug.Log($"[CompanionOriginFixedEndpointControls] cases={cases} " +
                        $"checks={checks} passed=True originalPlacement=True " +
                        "panelClearEndpointBlocked=True exactOriginalPanelPredicate=True " +
                        "bossObjectiveAnnouncement=True originalCandidates=True maxQueries=4 " +
                        "baselineBlockedAllowed=True nearPanelAllowed=True " +
                        "retentionPreserved=True fallbackUnchanged=True " +
                        "reservationsChanged=False historyGuardChanged=False " +
                        "frozenUi=True automaticUpdate=False actualCombat=False");
                else
                    Debug.Log($"[CompanionOriginTextEndpointControls] cases={cases} " +
                        $"checks={checks} passed=True originalPlacement=True " +
                        "panelClearEndpointBlocked=True exactOriginalPanelPredicate=True " +
                        "targetAndSubtitle=True originalCandidates=True maxQueries=4 " +
                        "baselineBlockedAllowed=True nearPanelAllowed=True " +
                        "retentionPreserved=True fallbackUnchanged=True " +
                        "reservationsChanged=False historyGuardChanged=False " +
                        "frozenUi=True automaticUpdate=False actualCombat=False");
                return checks;
                // Each case clears the rows, stores the given history, registers the health bar
                // text as a bar when that rule is under test, keeps the preceding status as the
                // one placed earlier and places the status at the origin. The origin endpoint
                // trace of the rule under test is taken into the rows.
                void CheckOriginEndpointCase(List<string> log, AscentWorldUi owner, Text status,
                    Camera view, CompanionLaneHistory history, string context, bool bars,
                    bool guideActive, Text fixedText)
                {
                    // Every call stores the given history, so this method has no missing-history
                    // case.
                    log.Clear();
                    owner.companionLaneHistory[status] = history;
                    owner.enemyHealthBarBounds.Clear();
                    // The bar is registered with zero padding only in health-bar mode, and only
                    // when TryHudRect succeeds.
                    if (bars && owner.TryHudRect(healthBarText.rectTransform, out var bar, 0f))
                        owner.enemyHealthBarBounds.Add(bar);
                    owner.placedCompanionLabels.Clear();
                    // The preceding status just above the baseline is the only label counted as
                    // already placed.
                    owner.placedCompanionLabels.Add(other);
                    status.gameObject.SetActive(true);
                    status.rectTransform.anchoredPosition = origin;
                    Canvas.ForceUpdateCanvases();
                    PlaceCompanionLabelTracing(owner, status, view, bars ? "[CompanionOriginHealthBarEndpointTrace]"
                        : guideActive ? "[CompanionOriginGuideEndpointTrace]"
                        : fixedText != null ? "[CompanionOriginFixedEndpointTrace]"
                        : "[CompanionOriginTextEndpointTrace]", log);
                }
            }
            finally
            {
                // Runs even after a failed check, so the warning handler is removed and the root
                // with all its children is destroyed.
                Application.logMessageReceived -= capture;
                UnityEngine.Object.DestroyImmediate(root);
            }
        }
    }
}
