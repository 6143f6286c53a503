/*
 * Development self-checks and live samplers for the world UI's target caption, threat warning
 * placement and companion status routes. The static checks build small synthetic fixtures and feed
 * fixed inputs to the real helpers: the placement history, the warning clearance test, the
 * offscreen panel height, the caption font and width rules, and the backdrop copy. On a mismatch
 * they throw or return false, and otherwise they log a summary line. The instance samplers read
 * the live caption, health-bar bounds and companion labels, and move their rects into screen or
 * reference space to count overlaps. The companion route search tries up to eight side offsets for
 * a route with two bends and asks a clearance predicate about each padded segment.
 * CompanionRouteClearWithPanelSnapshot is that predicate for live status labels, locator
 * reservations, the label's own panel and other leaders' routes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Runs a DangerIndicator's placement memory and WarningPlacementClear through a fixed
        /// script and counts each assertion. The first failing assertion throws with its label.
        /// When every assertion holds it returns 25: six follow cases, ten key changes, two removal
        /// cases and seven geometry cases.
        /// </summary>
        public static int DevelopmentWarningPlacementHistoryChecks()
        {
            int checks = 0;
            var source = new GameObject("Warning history source");
            var otherSource = new GameObject("Other warning source");
            try
            {
                // Only the placement history members of this indicator are used here, so the null
                // constructor arguments are never touched in this method.
                var history = new DangerIndicator(null, null, null);
                // Every field of this key is changed one at a time below, and each change alone
                // must stop the follow.
                var key = new WarningPlacementKey
                {
                    Source = source, Action = NetworkEnemyAction.ChampionCross, PhaseTwo = true,
                    Priority = 4, Language = GameLanguage.Spanish, Size = new Vector2(360, 156),
                    SafeRect = new Rect(-960, -540, 1920, 1080), Scale = .5f, Sector = "왼쪽 아래"
                };
                // desired is the position asked for this frame, and previous is the position
                // recorded as actually used for frame 100.
                Vector2 desired = new Vector2(-318, -435), previous = new Vector2(-705, -211), resolved;
                Check(!history.TryFollowPlacement(key, 100, desired, out resolved), "empty");
                history.RememberPlacement(key, 100, desired, previous);
                // Moving desired by 0.5 on frame 101 follows by the same delta, so resolved is
                // previous plus (0.5, 0), that is (-704.5, -211), within a 0.001 tolerance.
                Check(history.TryFollowPlacement(key, 101, desired + Vector2.right * .5f, out resolved)
                    && Vector2.Distance(resolved, previous + Vector2.right * .5f) < .001f, "small follow");
                // A 16-unit move still follows but 16.1 is refused, so the movement limit includes
                // its boundary.
                Check(history.TryFollowPlacement(key, 101, desired + Vector2.right * 16f, out resolved), "guard boundary");
                Check(!history.TryFollowPlacement(key, 101, desired + Vector2.right * 16.1f, out resolved), "fast movement");
                // Frame 102 is refused just like a repeat of frame 100 on the next line, so in
                // these cases only the frame right after the remembered one can follow.
                Check(!history.TryFollowPlacement(key, 102, desired, out resolved), "hidden frame");
                Check(!history.TryFollowPlacement(key, 100, desired, out resolved), "same frame");
                var changed = key; changed.Source = otherSource; Changed(changed, "source");
                changed = key; changed.Source = null; Changed(changed, "null source");
                changed = key; changed.Action = NetworkEnemyAction.VaultSlam; Changed(changed, "action");
                changed = key; changed.PhaseTwo = false; Changed(changed, "phase");
                changed = key; changed.Priority++; Changed(changed, "priority");
                changed = key; changed.Language = GameLanguage.English; Changed(changed, "language");
                changed = key; changed.Size += Vector2.up; Changed(changed, "panel size");
                changed = key; changed.SafeRect = new Rect(-900, -540, 1800, 1080); Changed(changed, "safe rect");
                changed = key; changed.Scale = .6f; Changed(changed, "canvas scale");
                changed = key; changed.Sector = "왼쪽 위"; Changed(changed, "direction sector");
                // After the history is forgotten, a next-frame request that followed before is
                // refused.
                history.ForgetPlacement();
                Check(!history.TryFollowPlacement(key, 101, desired, out resolved), "removed");
                // The history is remembered again so that the only thing the next check changes is
                // the destroyed source.
                history.RememberPlacement(key, 100, desired, previous);
                UnityEngine.Object.DestroyImmediate(source);
                // A destroyed Unity object compares equal to null, so a key whose source was
                // destroyed no longer matches the remembered placement.
                Check(!history.TryFollowPlacement(key, 101, desired, out resolved), "destroyed source");
                // A 40 by 40 blocker centred on the origin, a 20 by 20 panel and an envelope of
                // plus or minus 100 on each axis are used for the next seven clearance cases.
                var blockers = new List<Rect> { new Rect(-20, -20, 40, 40) };
                Vector2 min = new Vector2(-100, -100), max = new Vector2(100, 100), size = new Vector2(20, 20);
                Check(WarningPlacementClear(new Vector2(60, 60), min, max, size, blockers), "clear envelope");
                Check(!WarningPlacementClear(Vector2.zero, min, max, size, blockers), "occupied envelope");
                Check(!WarningPlacementClear(new Vector2(105, 60), min, max, size, blockers), "outside envelope");
                // At (25, 0) the panel is counted as overlapping the blocker, whose right edge is
                // at x = 20.
                Check(!WarningPlacementClear(new Vector2(25, 0), min, max, size, blockers), "partial overlap");
                // A position exactly on the envelope maximum is accepted while 105 is refused, so
                // the envelope bound is inclusive.
                Check(WarningPlacementClear(new Vector2(100, 60), min, max, size, blockers), "safe boundary");
                // Clamping (105, 60) gives (100, 60), the accepted boundary case, so a follow
                // pushed past the edge can be pulled back to a usable spot.
                Check(WarningPlacementClear(Clamp(new Vector2(105, 60), min, max), min, max, size, blockers), "follow clamped at edge");
                // Clamping (105, 0) gives (100, 0), and the blocker spanning x 90 to 120 and y -20
                // to 20 must still reject it.
                Check(!WarningPlacementClear(Clamp(new Vector2(105, 0), min, max), min, max,
                    size, new List<Rect> { new Rect(90, -20, 30, 40) }), "clamped edge occupied");
                Debug.Log($"[WarningPlacementHistoryControls] checks={checks} passed=True syntheticGeometry=True actualCombat=False");
                return checks;

                // Asserts that the changed key cannot follow on frame 101, using the same desired
                // position that followed with the unchanged key.
                void Changed(WarningPlacementKey value, string label)
                {
                    Check(!history.TryFollowPlacement(value, 101, desired, out Vector2 ignored), label);
                }
            }
            finally
            {
                // A source destroyed during the script already compares equal to null here, so it
                // is not destroyed a second time.
                if (source != null) UnityEngine.Object.DestroyImmediate(source);
                if (otherSource != null) UnityEngine.Object.DestroyImmediate(otherSource);
            }
            // Counts the check before testing it, so the returned total includes every assertion
            // that ran.
            void Check(bool passed, string label)
            {
                checks++;
                if (!passed) throw new InvalidOperationException("Threat placement history behavior changed: " + label + ".");
            }
        }
        /// <summary>
        /// Compares OffscreenThreatPanelHeight with exact float equality over six fixed cases and
        /// throws on the first one that differs. The expected values equal the larger of the first
        /// value and the second plus 16 rounded up, so 134.2 gives 151 and 90.1 gives 107. With the
        /// flag set, 200 still gives 78.
        /// </summary>
        public static int DevelopmentOffscreenThreatHeightChecks()
        {
            int checks = 0;
            foreach (var item in new[]
            {
                (150f, 100f, false, 150f), (150f, 134f, false, 150f), (150f, 134.2f, false, 151f),
                (78f, 90.1f, false, 107f), (58f, 12f, false, 58f), (78f, 200f, true, 78f)
            })
            {
                if (OffscreenThreatPanelHeight(item.Item1, item.Item2, item.Item3) != item.Item4)
                    throw new InvalidOperationException("Offscreen threat height contract changed.");
                checks++;
            }
            Debug.Log($"[OffscreenThreatHeightControl] checks={checks} passed=True syntheticDimensions=True actualTextLayout=False");
            return checks;
        }
        /// <summary>
        /// Reports the caption and backdrop colours, or a fixed marker when either component is
        /// missing.
        /// </summary>
        public string DevelopmentTargetCaptionPalette => targetLabel != null && targetLabelBackdrop != null
            ? $"captionRgba={targetLabel.color} backdropRgba={targetLabelBackdrop.color}" : "captionPaletteUnavailable=True";
        public static string DevelopmentTargetRiftMarkCopy(float remaining) => CombatHudText.TargetRiftMark(remaining);
        /// <summary>
        /// Picks a desktop size of 12 divided by the canvas scale, rounded up and clamped to 17 to
        /// 24, so scale 1 gives 17, scale 0.5 gives 24 and any scale under 0.1 is treated as 0.1.
        /// Mobile always starts at 17. The label is written at that size and then shrunk one point
        /// at a time while its preferred width plus 18 is wider than the unfitted caption width,
        /// stopping at 17. The label keeps the final size.
        /// </summary>
        public static int DevelopmentFitSingleLineTargetFont(Text label, float canvasScale, bool mobile, float safeWidth)
        {
            int fontSize = mobile ? 17 : Mathf.Clamp(Mathf.CeilToInt(12f / Mathf.Max(.1f, canvasScale)),
                17, 24);
            float width = TargetLabelWidth(0, safeWidth, false);
            label.fontSize = fontSize;
            while (fontSize > 17 && Mathf.Ceil(label.preferredWidth) + 18f > width)
                label.fontSize = --fontSize;
            return fontSize;
        }
        public static bool DevelopmentTargetTextSizingChecks()
        {
            // Expected sizes: scale 1 gives 17, 0.75 gives 19, 0.5 gives 28, and 0.25 is held at
            // 28. Setting the second flag or clearing the third forces 17 at scale 0.5.
            bool passed = TargetLabelFontSize(1, false, true) == 17 && TargetLabelFontSize(.75f, false, true) == 19
                && TargetLabelFontSize(.5f, false, true) == 28 && TargetLabelFontSize(.25f, false, true) == 28
                && TargetLabelFontSize(.5f, true, true) == 17 && TargetLabelFontSize(.5f, false, false) == 17;
            Debug.Log($"[TargetTextSizing] checks=6 passed={passed} syntheticScaleCases=True glyphPixelMinimum=False tinyScaleCapped=True");
            return passed;
        }
        /// <summary>
        /// Samples the floating target caption: its on-screen font size, its rendered line count,
        /// the HUD obstacles it meets and whether its text fits. It is readable when nothing
        /// overlaps, the text fits and every rendered character was drawn.
        /// </summary>
        public bool DevelopmentTargetTextSample(out float pixels, out int lines, out int hudOverlaps, out bool textFits)
        {
            // On-screen pixel size is font size times canvas scale, so a 24-point caption at scale
            // 0.5 samples as 12 pixels.
            pixels = targetLabel != null ? targetLabel.fontSize * EncounterCanvasScale : 0f;
            // The line count comes from the text generator's cached layout and reads 0 whenever
            // the caption is not visible.
            lines = DevelopmentTargetLabelVisible ? targetLabel.cachedTextGenerator.lineCount : 0;
            bool readable = DevelopmentTargetLabelReadable(out hudOverlaps, out textFits);
            // A hidden caption only needs the readability check, while a visible one must also
            // have finished rendering all of its characters.
            return readable && (!DevelopmentTargetLabelVisible || DevelopmentTargetTextRenderedComplete);
        }
        /// <summary>
        /// The submitted mesh belongs to the current copy and shows every rendered character.
        /// </summary>
        public bool DevelopmentTargetTextRenderedComplete => DevelopmentTargetLabelVisible && VisibleTextMetricsReady(targetLabel);
        /// <summary>
        /// Reports the label rect's width converted to screen pixels, or 0 when the caption is
        /// hidden.
        /// </summary>
        public float DevelopmentTargetTextWidthPixels => DevelopmentTargetLabelVisible
            ? targetLabel.rectTransform.rect.width * EncounterCanvasScale : 0f;
        /// <summary>
        /// Prefers the text actually rendered by a LocalizedUiText and falls back to the raw text
        /// when the label is another Text type or has no rendered text.
        /// </summary>
        public string DevelopmentTargetRenderedCopy => targetLabel == null ? string.Empty
            : (targetLabel as LocalizedUiText)?.RenderedText ?? targetLabel.text;
        /// <summary>
        /// Hangul left in the rendered caption outside Korean means a copy was not translated.
        /// </summary>
        public bool DevelopmentTargetTextHasUntranslatedCopy => DevelopmentTargetLabelVisible
            && GameLocalization.Current != GameLanguage.Korean
            && GameLocalization.HasHangul(DevelopmentTargetRenderedCopy);
        /// <summary>
        /// Matches a fixed suffix with an ordinal comparison on the source text, not on the
        /// rendered copy.
        /// </summary>
        public bool DevelopmentTargetExposureVisible => DevelopmentTargetLabelVisible
            && targetLabel.text.EndsWith(" · 정면 공격 보너스", StringComparison.Ordinal);
        public int DevelopmentEnemyHealthBarGeometryCount => enemyHealthBarBounds.Count;
        public int DevelopmentTargetBackdropCorrections => targetBackdropCopyCorrections;
        /// <summary>
        /// Both this-sync flags read false unless the backdrop was synced during the current frame,
        /// so a result from an earlier frame is never reported as current.
        /// </summary>
        public bool DevelopmentTargetBackdropCorrectedThisSync => targetBackdropSyncFrame == Time.frameCount && targetBackdropSyncCorrected;
        public bool DevelopmentTargetBackdropUnchangedThisSync => targetBackdropSyncFrame == Time.frameCount && targetBackdropSyncUnchanged;
        /// <summary>
        /// Builds a one-line dump of the caption's copy, size, position, preferred size and the
        /// last backdrop sync state, using round-trip float formatting so values can be compared
        /// exactly.
        /// </summary>
        public string DevelopmentTargetTextFailureDetails()
        {
            if (targetLabel == null) return "targetLabel=None";
            RectTransform label = targetLabel.rectTransform;
            return $"copy=[{targetLabel.text}] renderedCopy=[{DevelopmentTargetRenderedCopy}] fontSize={targetLabel.fontSize} "
                + $"scale={EncounterCanvasScale:R} size={label.sizeDelta} position={label.anchoredPosition} "
                + $"preferred={targetLabel.preferredWidth:R}x{targetLabel.preferredHeight:R} "
                + $"backdropSyncFrame={targetBackdropSyncFrame} backdropPrevious={targetBackdropPrevious} "
                + $"backdropPreviousSize={targetBackdropPreviousSize} backdropAfterCopy={targetBackdropAfterCopy} "
                + $"backdropLabel={targetBackdropSyncLabel} backdropBackground={targetBackdropSyncBackground} "
                + $"backdropSize={targetBackdropSyncSize} labelLocal={targetBackdropSyncLabelLocal} "
                + $"backdropLocal={targetBackdropSyncBackgroundLocal} corrected={targetBackdropSyncCorrected} "
                + $"unchanged={targetBackdropSyncUnchanged}";
        }
        /// <summary>
        /// Counters gathered by the backdrop copy, and the summary passes only when no
        /// exact-position error was recorded.
        /// </summary>
        public string DevelopmentTargetBackdropWriteSummary()
            => $"samples={targetBackdropCopySamples} corrections={targetBackdropCopyCorrections} "
                + $"unchangedCopies={targetBackdropUnchangedCopies} unchangedLabelChecks={targetBackdropUnchangedLabelChecks} "
                + $"exactErrors={targetBackdropExactErrors} passed={targetBackdropExactErrors == 0} "
                + "exactNoOpOnly=True readOnly=True";
        /// <summary>
        /// An unchanged request must leave the backdrop untouched, and a changed one must write
        /// the exact position in a single plain write.
        /// </summary>
        public static int DevelopmentTargetBackdropWriteChecks()
        {
            var host = new GameObject("Target backdrop write fixture", typeof(RectTransform));
            var control = new TargetBackdropChecks();
            try
            {
                var backdrop = (RectTransform)host.transform;
                foreach (Vector2 position in new[] { Vector2.zero, new Vector2(17.5f, -43.25f), new Vector2(-0f, 1e-6f) })
                {
                    // Starts one unit to the right of the target, so the first copy has a real
                    // difference to write.
                    backdrop.anchoredPosition = position + Vector2.right;
                    bool repaired = CopyTargetBackdropPosition(position, backdrop, out Vector2 copied, true, out bool skipped);
                    CheckTargetBackdropControl(!repaired && !skipped && copied.Equals(position)
                        && backdrop.anchoredPosition.Equals(position), ref control);
                    // The repeat copy asks for the position just written, so it must report
                    // skipped and leave the backdrop where it is.
                    repaired = CopyTargetBackdropPosition(position, backdrop, out copied, true, out skipped);
                    CheckTargetBackdropControl(!repaired && skipped && copied.Equals(position)
                        && backdrop.anchoredPosition.Equals(position), ref control);
                }
                Debug.Log($"[TargetBackdropWriteControls] checks={control.checks} passed=True exactNoOpOnly=True syntheticUi=True actualCombat=False");
                return control.checks;
            }
            finally
            {
                // Destroys the fixture even when a check throws part way through.
                UnityEngine.Object.DestroyImmediate(host);
            }
        }
        /// <summary>
        /// The caption width is capped at 340 and at the safe width less 32, never under 1, and a
        /// fitted caption is its text plus 18 but at least 96.
        /// </summary>
        public static bool DevelopmentTargetLabelWidthChecks()
        {
            // With a 300 safe width the cap is 300 minus 32, giving 268. A fitted text of 40 plus
            // 18 is raised to 96. A text of 120.2 becomes 138.2 and is rounded up to 139, and 900
            // is held at 340.
            bool passed = TargetLabelWidth(0f, 1920f, false) == 340f && TargetLabelWidth(0f, 300f, false) == 268f
                && TargetLabelWidth(0f, 10f, false) == 1f && TargetLabelWidth(40f, 1920f, true) == 96f
                && TargetLabelWidth(120.2f, 1920f, true) == 139f && TargetLabelWidth(900f, 1920f, true) == 340f;
            Debug.Log($"[TargetLabelWidth] checks=6 passed={passed} syntheticWidthCases=True");
            return passed;
        }
        /// <summary>
        /// Succeeds only when the recorded recipient is nonzero and matches the instance id of the
        /// player's current presentation target, and the caption has a HUD rect. The projected and
        /// preferred points are stored in safeRoot local space, and the label centre is taken from
        /// its own rect. All three are converted with a null camera, which reads world positions
        /// directly as screen positions.
        /// </summary>
        public bool DevelopmentTargetAssociationSample(out int recipient, out Vector2 projected, out Vector2 preferred, out Vector2 actual)
        {
            recipient = targetAssociationRecipient;
            // All three points default to zero, so a false result leaves them at the origin.
            projected = preferred = actual = default;
            var liveTarget = game.Player.PresentationTarget;
            if (recipient == 0 || liveTarget == null || liveTarget.GetInstanceID() != recipient
                || !TryHudRect(targetLabel?.rectTransform, out _)) return false;
            projected = RectTransformUtility.WorldToScreenPoint(null, safeRoot.TransformPoint(targetAssociationProjected));
            preferred = RectTransformUtility.WorldToScreenPoint(null, safeRoot.TransformPoint(targetAssociationPreferred));
            RectTransform rect = targetLabel.rectTransform;
            Rect rawRect = targetLabel.rectTransform.rect;
            actual = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rawRect.center));
            return true;
        }
        /// <summary>
        /// Reports the reserved-envelope and fallback flags even when the caption is hidden.
        /// Otherwise it turns the caption's four world corners into a screen-space bounding box and
        /// counts the damage numbers on the current target that meet it.
        /// </summary>
        public void DevelopmentTargetDamageSample(out bool visible, out int numbers, out int overlaps,
            out bool reserved, out bool fallback)
        {
            numbers = overlaps = 0;
            reserved = targetDamageEnvelopeReserved;
            fallback = targetDamagePlacementFallback;
            visible = TryHudRect(targetLabel?.rectTransform, out _);
            if (!visible) return;
            targetLabel.rectTransform.GetWorldCorners(hudCorners);
            // Starting from the extreme float values lets the first corner set both min and max.
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 corner in hudCorners)
            {
                var point = RectTransformUtility.WorldToScreenPoint(null, corner);
                min = Vector2.Min(min, point); max = Vector2.Max(max, point);
            }
            overlaps = DamageNumber.DevelopmentRecipientFaceIntersections(game.Player.PresentationTarget?.transform,
                Rect.MinMaxRect(min.x, min.y, max.x, max.y), out numbers);
        }
        /// <summary>
        /// Counts how many health-bar bounds and non-rescue companion status labels overlap the
        /// caption's HUD rect, and leaves both counts at zero when the caption is hidden.
        /// </summary>
        public void DevelopmentDetailedTargetSample(out bool visible, out int barOverlaps, out int statusOverlaps)
        {
            visible = TryHudRect(targetLabel?.rectTransform, out Rect target);
            barOverlaps = statusOverlaps = 0;
            if (!visible) return;
            foreach (Rect bar in enemyHealthBarBounds) if (target.Overlaps(bar)) barOverlaps++;
            foreach (Text label in companionStatusLabels.Values)
                if (!rescueLabels.Contains(label) && TryHudRect(label.rectTransform, out Rect status) && target.Overlaps(status)) statusOverlaps++;
        }
        /// <summary>
        /// Counts each visible non-rescue companion label and how many of them meet a health bar,
        /// using safeRoot space and the default 8-unit padding.
        /// </summary>
        public void DevelopmentEnemyBarStatusSample(out int visible, out int overlaps)
        {
            visible = overlaps = 0;
            foreach (Text label in companionLabels)
            {
                if (rescueLabels.Contains(label) || !TryHudRect(label.rectTransform, out Rect status)) continue;
                visible++;
                if (OverlapsEnemyHealthBars(status, null)) overlaps++;
            }
        }
        /// <summary>
        /// Moves each active rescue label's world corners into reference's local space and tests
        /// candidate against their axis-aligned bounds. The first hit returns true. The shared
        /// corner buffer is reused on every call.
        /// </summary>
        public bool OverlapsRescueLabel(Rect candidate, RectTransform reference)
        {
            foreach (Text label in rescueLabels)
            {
                if (!label.gameObject.activeInHierarchy) continue;
                label.rectTransform.GetWorldCorners(rescueCorners);
                // Taking min and max over all four corners keeps the box correct even when the
                // reference is rotated or mirrored.
                Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
                foreach (Vector3 corner in rescueCorners)
                {
                    Vector2 point = reference.InverseTransformPoint(corner);
                    min = Vector2.Min(min, point); max = Vector2.Max(max, point);
                }
                if (candidate.Overlaps(Rect.MinMaxRect(min.x, min.y, max.x, max.y))) return true;
            }
            return false;
        }
        /// <summary>
        /// Health bars count only while the overlay is shown. Each registered bar is grown by the
        /// padding and, when a reference is given, carried into that reference's local space, so
        /// candidate must be given in the same space.
        /// </summary>
        public bool OverlapsEnemyHealthBars(Rect candidate, RectTransform reference = null, float padding = 8f)
        {
            // A hidden overlay, or a missing one, means no health bar can block anything.
            if (overlayRoot == null || !overlayRoot.gameObject.activeInHierarchy) return false;
            foreach (Rect bar in enemyHealthBarBounds)
            {
                Rect reserved = Rect.MinMaxRect(bar.xMin - padding, bar.yMin - padding,
                    bar.xMax + padding, bar.yMax + padding);
                // Stored bars are already in safeRoot space, so they are only converted for
                // another reference, and their corners are re-sorted because the transform may
                // flip an axis.
                if (reference != null && reference != safeRoot)
                {
                    Vector2 min = reference.InverseTransformPoint(safeRoot.TransformPoint(reserved.min));
                    Vector2 max = reference.InverseTransformPoint(safeRoot.TransformPoint(reserved.max));
                    reserved = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                        Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
                }
                if (candidate.Overlaps(reserved)) return true;
            }
            return false;
        }
        /// <summary>
        /// Hides a companion's status label when it is merged away. The label's lane history is
        /// kept and marked merged only when stable placement is on, the label is not a rescue
        /// label, the history belongs to this actor and was written this frame, and merged history
        /// is not switched off. In every other case the history entry is dropped. A placement
        /// decision from this frame is also marked merged, and the slot's background, leader and
        /// route are hidden.
        /// </summary>
        public void SuppressMergedCompanionStatus(Transform actor)
        {
            if (actor != null && companionStatusLabels.TryGetValue(actor, out Text label))
            {
                label.gameObject.SetActive(false);
                CompanionLaneHistory history = default;
                bool merged = CompanionStablePlacementEnabled && !rescueLabels.Contains(label)
                    && companionLaneHistory.TryGetValue(label, out history)
                    && history.Actor == actor && history.Frame == Time.frameCount && !companionMergedHistoryOff;
                if (!merged) companionLaneHistory.Remove(label);
                // The changed history value is stored back into the dictionary so the merged flag
                // is kept.
                if (merged)
                {
                    history.Merged = true;
                    companionLaneHistory[label] = history;
                }
                if (companionPlacementDecisions.TryGetValue(label, out CompanionPlacementDecision decision)
                    && decision.Frame == Time.frameCount)
                {
                    decision.Merged = true;
                    companionPlacementDecisions[label] = decision;
                }
                // A label with no slot in companionLabels has no background or leader to hide, so
                // those steps are skipped.
                int slot = companionLabels.IndexOf(label);
                if (slot >= 0) companionLabelBackgrounds[slot].gameObject.SetActive(false);
                if (slot >= 0) companionStatusLeaders[slot].Root.gameObject.SetActive(false);
                if (slot >= 0) SetCompanionRouteVisibility(companionStatusLeaders[slot], false);
                // Traces only merged suppressions, and only while a decision trace or the origin
                // placement fixture is on.
                if (merged && (companionDecisionTrace || developmentOriginPlacementFixture))
                    Debug.Log($"[CompanionMergedHistoryTrace] frame={Time.frameCount} actor={actor.GetInstanceID()} slot={label.GetInstanceID()} historyFrame={history.Frame} historyActor={history.Actor.GetInstanceID()} statusHidden={!label.gameObject.activeSelf} visualsPresent={slot >= 0} leaderHidden={slot < 0 || !companionStatusLeaders[slot].Root.gameObject.activeSelf} routeHidden={slot < 0 || companionStatusLeaders[slot].RouteVisibleFrame == -1} originalPlacement=True originalGuards=True currentFrameOnly=True rescue=False clockAdvanced=False reservationsChanged=False smoothing=False combatSafetyCertified=False");
            }
        }
        /// <summary>
        /// Gives the axis-aligned box of a segment grown by the padding on every side, so a point
        /// at the origin with padding 4 gives (-4, -4) to (4, 4).
        /// </summary>
        private static Rect CompanionRouteSegmentBounds(Vector2 from, Vector2 to, float padding)
        {
            Vector2 min = Vector2.Min(from, to) - Vector2.one * padding;
            Vector2 max = Vector2.Max(from, to) + Vector2.one * padding;
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
        /// <summary>
        /// Looks for a route that goes horizontally from origin to a, vertically to b, then
        /// horizontally to end, after both padded endpoints pass the predicate. Candidate c sits (c
        /// / 2 + 1) * 24 / scale units from origin.x, to the left for even c and to the right for
        /// odd c. At scale 1 that gives -24, +24, -48 and so on up to +96. Any non-finite input, or
        /// padding or scale that is not positive, fails at once.
        /// </summary>
        private static bool TryCompanionRoute(Vector2 origin, Vector2 end, float padding, float scale, Func<Rect, bool> clear, out Vector2 first, out Vector2 second, out int attempts, out int selected, int preferred = -1)
        {
            first = second = default;
            attempts = 0; selected = -1;
            if (!float.IsFinite(origin.x) || !float.IsFinite(origin.y) || !float.IsFinite(end.x) || !float.IsFinite(end.y) || !float.IsFinite(padding) || !float.IsFinite(scale) || padding <= 0 || scale <= 0
                || clear == null || !clear(CompanionRouteSegmentBounds(origin, origin, padding)) || !clear(CompanionRouteSegmentBounds(end, end, padding))) return false;
            for (int offset = 0; offset < 8; offset++)
            {
                // A preferred index from 0 to 7 is tried first and the rest follow in ascending
                // order, so preferred 3 gives the order 3, 0, 1, 2, 4, 5, 6, 7. Any other
                // preferred value gives plain 0 to 7.
                int candidate = preferred >= 0 && preferred < 8 ? offset == 0 ? preferred : offset - 1 < preferred ? offset - 1 : offset : offset;
                attempts++;
                float x = origin.x + (candidate / 2 + 1) * 24 / scale * (candidate % 2 == 0 ? -1 : 1);
                Vector2 a = new Vector2(x, origin.y), b = new Vector2(x, end.y);
                // A segment of zero length rejects the candidate, so when end.y equals origin.y no
                // candidate can succeed.
                if ((a - origin).sqrMagnitude <= 0 || (b - a).sqrMagnitude <= 0 || (end - b).sqrMagnitude <= 0
                    || !clear(CompanionRouteSegmentBounds(origin, a, padding)) || !clear(CompanionRouteSegmentBounds(a, b, padding))
                    || !clear(CompanionRouteSegmentBounds(b, end, padding))) continue;
                first = a; second = b; selected = candidate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Compares the four rect fields by their raw float bits, so 0 and -0 count as different
        /// while identical NaN patterns count as equal.
        /// </summary>
        private static bool DevelopmentRouteBoundsBitsEqual(Rect a, Rect b) => BitConverter.SingleToInt32Bits(a.x) == BitConverter.SingleToInt32Bits(b.x) && BitConverter.SingleToInt32Bits(a.y) == BitConverter.SingleToInt32Bits(b.y) && BitConverter.SingleToInt32Bits(a.width) == BitConverter.SingleToInt32Bits(b.width) && BitConverter.SingleToInt32Bits(a.height) == BitConverter.SingleToInt32Bits(b.height);
        /// <summary>
        /// Does the same search as the delegate version, but passes the clearance struct by ref so
        /// any state it keeps across Clear calls reaches the caller. The prepared geometry supplies
        /// each padded segment from x. When tracing or asked to compare, each prepared rect is
        /// checked against the rect built from the segment points. Segments are tested first,
        /// middle, last, and the first blocked segment ends that candidate, so later segments are
        /// never queried for it.
        /// </summary>
        private static bool TryCompanionRoute<T>(Vector2 origin, Vector2 end, float padding, float scale, ref T clearance, out Vector2 first, out Vector2 second, out int attempts, out int selected, out CompanionRouteGeometryObservation geometryObservation, int preferred = -1, bool compareGeometry = false) where T : struct, ICompanionRouteClearance
        {
            first = second = default;
            attempts = 0; selected = -1; geometryObservation = default;
            if (!float.IsFinite(origin.x) || !float.IsFinite(origin.y) || !float.IsFinite(end.x)
                || !float.IsFinite(end.y) || !float.IsFinite(padding) || !float.IsFinite(scale)
                || padding <= 0 || scale <= 0) return false;
            if (!clearance.Clear(CompanionRouteSegmentBounds(origin, origin, padding))
                || !clearance.Clear(CompanionRouteSegmentBounds(end, end, padding))) return false;
            var prepared = new CompanionRouteGeometry(origin, end, padding);
            for (int offset = 0; offset < 8; offset++)
            {
                int candidate = preferred >= 0 && preferred < 8
                    ? offset == 0 ? preferred : offset - 1 < preferred ? offset - 1 : offset : offset;
                attempts++;
                float x = origin.x + (candidate / 2 + 1) * 24 / scale * (candidate % 2 == 0 ? -1 : 1);
                Vector2 a = new Vector2(x, origin.y), b = new Vector2(x, end.y);
                if ((a - origin).sqrMagnitude <= 0 || (b - a).sqrMagnitude <= 0
                    || (end - b).sqrMagnitude <= 0) continue;
                Rect legacyFirst = prepared.First(x);
                // The observation is recorded before the clearance test, so a comparison is
                // captured even for a segment that then blocks.
                if (companionRouteTrace || compareGeometry) geometryObservation.Compare(legacyFirst, origin, a, padding);
                if (!clearance.Clear(legacyFirst)) continue;
                Rect legacyMiddle = prepared.Middle(x);
                if (companionRouteTrace || compareGeometry) geometryObservation.Compare(legacyMiddle, a, b, padding);
                if (!clearance.Clear(legacyMiddle)) continue;
                Rect legacyLast = prepared.Last(x);
                if (companionRouteTrace || compareGeometry) geometryObservation.Compare(legacyLast, b, end, padding);
                if (!clearance.Clear(legacyLast)) continue;
                first = a; second = b; selected = candidate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Shows or hides every segment of a leader's route and stamps each with the current frame,
        /// or -1 when hidden. Hiding also clears the route's candidate, selection frame, visible
        /// frame, owner and retained flag, so a later selection starts fresh.
        /// </summary>
        private static void SetCompanionRouteVisibility(CompanionStatusLeader leader, bool visible)
        {
            if (leader.RouteSegments != null)
                foreach (CompanionStatusLeader segment in leader.RouteSegments)
                {
                    segment.Wanted = visible;
                    segment.RouteVisibleFrame = visible ? Time.frameCount : -1;
                    SetCompanionLeaderVisibility(segment);
                }
            if (!visible)
            {
                leader.RouteCandidate = leader.RouteSelectionFrame = leader.RouteVisibleFrame = -1;
                leader.RouteSelectionOwner = null;
                leader.RouteRetained = false;
            }
        }
        /// <summary>
        /// Hides and resets the routes of every companion leader.
        /// </summary>
        public void HideCompanionRoutes()
        {
            foreach (CompanionStatusLeader leader in companionStatusLeaders)
                SetCompanionRouteVisibility(leader, false);
        }
        /// <summary>
        /// Creates one route segment as a centred outline panel with a white inner line. Neither
        /// image takes raycasts, and the segment starts inactive until the route shows it.
        /// </summary>
        private CompanionStatusLeader CreateCompanionRouteSegment(int index)
        {
            RectTransform root = CreatePanel("Companion Route Outline " + index, companionLeaderLayer,
                CompanionLeaderOutlineColor());
            SetAnchored(root, Vector2.one * .5f, Vector2.zero, Vector2.zero, Vector2.one * .5f);
            root.GetComponent<Image>().raycastTarget = false;
            Image line = CreatePanel("Companion Route Role " + index, root, Color.white).GetComponent<Image>();
            SetAnchored(line.rectTransform, Vector2.one * .5f, Vector2.zero, Vector2.zero, Vector2.one * .5f);
            line.raycastTarget = false;
            root.gameObject.SetActive(false);
            return new CompanionStatusLeader { Root = root, Line = line };
        }
        /// <summary>
        /// Shrinks the segment bounds by 4 on every side before testing them against the label's
        /// own panel, so a route that only touches the panel edge within that margin still counts
        /// as clear. Bounds from 0 to 20 are tested as 4 to 16.
        /// </summary>
        private static bool CompanionRouteOwnPanelClear(Rect panel, Rect bounds)
        {
            return !Rect.MinMaxRect(bounds.xMin + 4f, bounds.yMin + 4f,
                bounds.xMax - 4f, bounds.yMax - 4f).Overlaps(panel);
        }
        /// <summary>
        /// Wraps the snapshot version with a fresh, empty snapshot and no locator reuse.
        /// </summary>
        private bool CompanionRouteClear(CompanionStatusLeader own, int index, Text label, Rect bounds, ProtectedCharacterLocatorHud locator, bool? textClear = null)
        {
            CompanionRoutePanelSnapshot panel = default;
            return CompanionRouteClearWithPanelSnapshot(own, index, label, bounds, locator, ref panel, textClear);
        }
        private bool CompanionRouteClearWithPanelSnapshot(
            CompanionStatusLeader own, int index, Text label, Rect bounds, ProtectedCharacterLocatorHud locator,
            ref CompanionRoutePanelSnapshot panel, bool? textClear = null, bool reuseLocator = false)
        {
            // The cheaper tests run first: text clearance, which is supplied or computed, then
            // other status labels, then the locator reservation. Each uses its snapshot form when
            // reuseLocator is set.
            if (!((textClear ?? CompanionLeaderClear(bounds))
                && !(reuseLocator ? CompanionLeaderOverlapsOtherStatusWithSnapshot(index, bounds, ref panel)
                    : CompanionLeaderOverlapsOtherStatus(index, bounds))
                && (reuseLocator ? locator.CompanionRouteReservationClearWithSnapshot(bounds, safeRoot, ref panel.Locator)
                    : locator.CompanionRouteReservationClear(bounds, safeRoot)))) return false;
            // Counts only the queries that passed those first tests.
            panel.Queries++;
            // The label's own panel bounds are captured once per snapshot and reused by every
            // later query that shares it.
            if (!panel.Captured)
            {
                panel.Bounds = new Rect(label.rectTransform.anchoredPosition - label.rectTransform.rect.size * .5f,
                    label.rectTransform.rect.size);
                panel.Captured = true;
            }
            if (!CompanionRouteOwnPanelClear(panel.Bounds, bounds)) return false;
            foreach (CompanionStatusLeader other in companionStatusLeaders)
            {
                if (ReferenceEquals(other, own)) continue;
                // Any other active leader blocks the route through its clearance bounds. Its route
                // segments block only when that route was shown during the current frame.
                if (other.Root.gameObject.activeInHierarchy && bounds.Overlaps(other.ClearanceBounds)) return false;
                if (other.RouteVisibleFrame != Time.frameCount || other.RouteSegments == null) continue;
                foreach (CompanionStatusLeader segment in other.RouteSegments)
                    if (segment.Root.gameObject.activeInHierarchy && bounds.Overlaps(segment.ClearanceBounds)) return false;
            }
            return true;
        }
    }
}
