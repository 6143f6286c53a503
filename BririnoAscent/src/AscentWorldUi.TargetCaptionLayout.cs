/*
 * Lays out the target caption, its backdrop, the announcement line and the enemy health bars each
 * time they are refreshed. MeasureAnchoredTargetCaption caches a measurement keyed on the
 * caption's text, font, style, pixels per unit, safe width, desired size, wrap flag and canvas
 * scale. ApplyAnchoredTargetCaption reads those cached fields, so it must run after a measurement;
 * it places the largest candidate that fits or falls back to the 17-point baseline.
 * SyncTargetLabelBackdrop then copies the label's final position and size onto the backdrop.
 * UpdateAnnouncement picks one message by a fixed priority, and UpdateEnemyBars fills pooled bars
 * from a prioritized candidate list and records their bounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Recomputes the caption layout only when an input has changed. It keeps three results: a
        /// 17-point baseline size, the largest single-line font from the desired size down to 18
        /// that fits the safe width, and optionally a two-line size at the desired font.
        /// </summary>
        private void MeasureAnchoredTargetCaption()
        {
            // The value is discarded; only the getter call itself remains.
            var _ = targetLabel.preferredWidth;
            // When the label is a LocalizedUiText, its rendered text is measured and cached
            // instead of the raw text field.
            string copy = (targetLabel as LocalizedUiText)?.RenderedText ?? targetLabel.text;
            float unit = targetLabel.pixelsPerUnit;
            // The desired size lies in 17..28. For example, scale 0.5 gives ceil(14 / 0.5) = 28,
            // and scale 1 gives 14, which is raised to 17.
            int desired = TargetLabelFontSize(EncounterCanvasScale, false, true);
            float safeWidth = safeRoot.rect.width;
            float scale = EncounterCanvasScale;
            bool wrap = !developmentTargetSingleLineFixture;
            // Cache hit: all nine inputs equal the last measured ones, so the stored sizes are
            // still valid and nothing is measured again.
            if (targetCaptionMeasurementValid && copy == targetCaptionMeasuredCopy && targetLabel.font == targetCaptionMeasuredFont &&
                targetLabel.fontStyle == targetCaptionMeasuredStyle && unit == targetCaptionMeasuredUnit && safeWidth == targetCaptionMeasuredSafeWidth &&
                desired == targetCaptionMeasuredDesired && wrap == targetCaptionMeasuredWrap && scale == targetCaptionMeasuredScale) return;
            targetCaptionMeasurementValid = true;
            targetCaptionMeasuredCopy = copy;
            targetCaptionMeasuredFont = targetLabel.font;
            targetCaptionMeasuredStyle = targetLabel.fontStyle;
            targetCaptionMeasuredUnit = unit;
            targetCaptionMeasuredSafeWidth = safeWidth;
            targetCaptionMeasuredDesired = desired;
            targetCaptionMeasuredScale = scale;
            targetCaptionMeasuredWrap = wrap;
            // The wrapped result is cleared first, so a stale two-line size cannot survive a
            // measurement where the wrap test fails or is skipped.
            targetCaptionWrappedValid = false;
            DevelopmentTargetCaptionMeasurements++;
            // The candidate starts at the baseline, so if no larger font passes the loop, the
            // caption stays at 17 with the baseline size.
            targetCaptionBaselineSize = TargetCaptionSize(17, copy, unit, safeWidth);
            targetCaptionCandidateFont = 17;
            targetCaptionCandidateSize = targetCaptionBaselineSize;
            // With fit false this is the width cap, min(340, max(1, safeWidth - 32)); a safe width
            // of 300 gives 268.
            float safeTextWidth = TargetLabelWidth(0f, safeWidth, false);
            // Counts down from the desired size, so the first font that passes is the largest one
            // that fits. Size 17 is never tested here because it is the baseline.
            for (int fontSize = desired; fontSize > 17; fontSize--)
            {
                TextGenerationSettings widthSettings = targetLabel.GetGenerationSettings(Vector2.zero);
                widthSettings.fontSize = fontSize;
                // The width is converted to units, rounded up, and given 18 units of padding. For
                // example, 250 px at unit 2 gives 125 + 18 = 143.
                float preferredWidth = Mathf.Ceil(targetCaptionMeasure.GetPreferredWidth(copy, widthSettings) / unit) + 18f;
                // A cheap width check rejects a size before the full layout pass.
                if (preferredWidth > safeTextWidth) continue;
                Vector2 candidateSize = TargetCaptionSize(fontSize, copy, unit, safeWidth);
                // A full wrapped layout in the candidate box. It is accepted only on one line with
                // every character visible, so the text neither wraps nor gets cut off.
                widthSettings.generationExtents = candidateSize;
                widthSettings.horizontalOverflow = HorizontalWrapMode.Wrap;
                if (!targetCaptionMeasure.Populate(copy, widthSettings) || targetCaptionMeasure.lineCount != 1 ||
                    targetCaptionMeasure.characterCountVisible != copy.Length) continue;
                targetCaptionCandidateFont = fontSize;
                targetCaptionCandidateSize = candidateSize;
                break;
            }
            // The two-line size is tried only when wrapping is allowed, the single-line search
            // fell short of the desired size, and the desired size times the canvas scale is at
            // least 14. For example, 28 at scale 0.5 gives exactly 14, which passes.
            if (wrap && targetCaptionCandidateFont < desired && desired > 17 && desired * EncounterCanvasScale >= 14f)
            {
                var wrappedSize = TargetCaptionSize(desired, copy, unit, safeWidth);
                TextGenerationSettings settings = targetLabel.GetGenerationSettings(wrappedSize);
                settings.fontSize = desired;
                settings.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Accepted only for exactly two lines with all characters visible; three lines or
                // truncation leave the wrapped result invalid.
                if (targetCaptionMeasure.Populate(copy, settings) && targetCaptionMeasure.lineCount == 2 &&
                    targetCaptionMeasure.characterCountVisible == copy.Length)
                {
                    targetCaptionWrappedSize = wrappedSize;
                    targetCaptionWrappedValid = true;
                }
            }
        }

        /// <summary>
        /// The caption size at one font size: wrapped width clamped to the safe width, and the
        /// height that width needs, never under one 24-unit row.
        /// </summary>
        private Vector2 TargetCaptionSize(int fontSize, string copy, float unit, float safeWidth)
        {
            var geometry = new ValidCompanionTextGeometry { copy = copy, unit = unit, safeWidth = safeWidth };
            return ValidCompanionTextSize(fontSize, ref geometry);
        }

        /// <summary>
        /// The caption fits when all four sides lie inside the available rect and it meets no
        /// obstacle, status plate, edge guidance or revive marker.
        /// </summary>
        private bool CaptionFourWayFits(Vector2 center, Vector2 size, Rect available)
        {
            var context = new ValidCompanionTextPlacementContext { available = available };
            return TryPlaceValidCompanionText(center, size, ref context);
        }

        /// <summary>
        /// Tries the cached candidates against the available rect. A wrapped caption that fits
        /// beats the single-line candidate; otherwise the single-line candidate is used if it fits,
        /// else the 17-point baseline at the baseline position.
        /// </summary>
        private void ApplyAnchoredTargetCaption(Vector2 baseline, Rect available) {
            Vector2 size = targetCaptionCandidateSize;
            // Raises the center by half the extra height so the taller box keeps its bottom on the
            // baseline box's bottom. For example, heights 40 versus 24 shift it up by 8.
            Vector2 center = baseline + Vector2.up * ((size.y - targetCaptionBaselineSize.y) * 0.5f);
            // A candidate still at 17 is the baseline itself and is not placement-tested.
            bool horizontalFits = targetCaptionCandidateFont > 17 && CaptionFourWayFits(center, size, available);
            int captionFont = horizontalFits ? targetCaptionCandidateFont : 17;
            bool wrapped = false;
            // Checks the scale condition again against the current canvas scale before the cached
            // two-line size is used.
            if (targetCaptionWrappedValid && targetCaptionMeasuredDesired * EncounterCanvasScale >= 14f) {
                Vector2 candidate = baseline + Vector2.up * ((targetCaptionWrappedSize.y - targetCaptionBaselineSize.y) * 0.5f);
                if (CaptionFourWayFits(candidate, targetCaptionWrappedSize, available))
                {
                    size = targetCaptionWrappedSize;
                    center = candidate;
                    captionFont = targetCaptionMeasuredDesired;
                    horizontalFits = wrapped = true;
                }
            }
            // The font size is written only when it differs from the current value.
            if (targetLabel.fontSize != captionFont) targetLabel.fontSize = captionFont;
            // When nothing fits, the label returns to the baseline size and position at 17 points.
            targetLabel.rectTransform.sizeDelta = horizontalFits ? size : targetCaptionBaselineSize;
            targetLabel.rectTransform.anchoredPosition = horizontalFits ? center : baseline;
            // Records the outcome in development fields for inspection; layout does not depend on
            // them.
            DevelopmentTargetAnchoredApplied = horizontalFits;
            DevelopmentTargetWrappedApplied = wrapped;
            DevelopmentTargetAnchoredBaseline = baseline;
            DevelopmentTargetAnchoredBaselineSize = targetCaptionBaselineSize;
        }

        /// <summary>
        /// Chooses the base color by priority: out of range, then marked, then specialist, then
        /// elite, then the role accent. The result is blended 22% toward white with alpha kept, so
        /// the out-of-range red (1, .34, .2) becomes about (1, .485, .376).
        /// </summary>
        private static Color TargetCaptionColor(bool outsideRange, bool marked, bool specialist, bool elite, Color roleAccent)
        {
            Color color = outsideRange ? new Color(1f, 0.34f, 0.2f) : marked ? new Color(0.82f, 0.48f, 1f) :
                specialist ? new Color(1f, 0.68f, 0.22f) : elite ? new Color(1f, 0.62f, 0.2f) : roleAccent;
            return Color.Lerp(color, new Color(1f, 1f, 1f, color.a), 0.22f);
        }

        /// <summary>
        /// Keeps the backdrop's active state and position in step with the label. Its width is
        /// min(label width, ceil(preferredWidth) + 18) and its height equals the label's. When
        /// coordinate tracing is on, the before and after values and counters are also recorded.
        /// </summary>
        private void SyncTargetLabelBackdrop()
        {
            bool visible = targetLabel.gameObject.activeSelf;
            targetLabelBackdrop.gameObject.SetActive(visible);
            if (!visible) return;
            RectTransform labelRect = targetLabel.rectTransform;
            RectTransform backdropRect = targetLabelBackdrop.rectTransform;
            if (targetBackdropCoordinateTrace)
            {
                targetBackdropPrevious = backdropRect.anchoredPosition;
                targetBackdropPreviousSize = backdropRect.sizeDelta;
            }
            Vector2 labelPosition = labelRect.anchoredPosition;
            // Only when the label is exactly where it was on the last request may the copy be
            // skipped because the backdrop already matches.
            bool unchangedFromPreviousRequest = targetBackdropHasRequestedPosition && targetBackdropLastRequestedPosition.Equals(labelPosition);
            bool repaired = CopyTargetBackdropPosition(labelPosition, backdropRect,
                out Vector2 copied, unchangedFromPreviousRequest, out bool unchanged);
            // The last requested position is stored after the copy, so the next call compares
            // against this frame's label position.
            targetBackdropLastRequestedPosition = labelPosition;
            targetBackdropHasRequestedPosition = true;
            if (targetBackdropCoordinateTrace)
            {
                targetBackdropAfterCopy = copied;
                targetBackdropSyncCorrected = repaired;
                if (repaired) targetBackdropCopyCorrections++;
            }
            // For example, a 268-wide label with preferred width 120.3 gets a backdrop width of
            // min(268, 121 + 18) = 139.
            backdropRect.sizeDelta = new Vector2(Mathf.Min(labelRect.rect.width, Mathf.Ceil(targetLabel.preferredWidth) + 18f), labelRect.rect.height);
            if (targetBackdropCoordinateTrace)
            {
                targetBackdropSyncFrame = Time.frameCount;
                targetBackdropSyncLabel = labelRect.anchoredPosition;
                targetBackdropSyncBackground = backdropRect.anchoredPosition;
                targetBackdropCopySamples++;
                if (unchangedFromPreviousRequest) targetBackdropUnchangedLabelChecks++;
                targetBackdropSyncUnchanged = unchanged;
                if (targetBackdropSyncUnchanged) targetBackdropUnchangedCopies++;
                // Counts samples where, after the sync, the backdrop position does not exactly
                // equal the label position.
                if (!targetBackdropSyncLabel.Equals(targetBackdropSyncBackground)) targetBackdropExactErrors++;
                targetBackdropSyncSize = backdropRect.sizeDelta;
                targetBackdropSyncLabelLocal = labelRect.localPosition;
                targetBackdropSyncBackgroundLocal = backdropRect.localPosition;
            }
        }

        /// <summary>
        /// This overload always allows the skip when positions already match exactly.
        /// </summary>
        private static bool CopyTargetBackdropPosition(RectTransform label, RectTransform backdrop, out Vector2 initialCopy) =>
            CopyTargetBackdropPosition(label.anchoredPosition, backdrop, out initialCopy, true, out _);

        /// <summary>
        /// Returns true only when the value read back after assignment is not approximately equal
        /// to the request; the position is then rewritten via a one-unit offset. It returns false
        /// when skipped or matched, and initialCopy holds the read-back value, or the existing
        /// value when skipped.
        /// </summary>
        private static bool CopyTargetBackdropPosition(Vector2 position, RectTransform backdrop,
            out Vector2 initialCopy, bool checkUnchanged, out bool skippedUnchanged)
        {
            skippedUnchanged = false;
            if (checkUnchanged)
            {
                initialCopy = backdrop.anchoredPosition;
                // Equals is an exact component comparison, so any tiny difference forces a write.
                if (initialCopy.Equals(position))
                {
                    skippedUnchanged = true;
                    return false;
                }
            }
            backdrop.anchoredPosition = position;
            initialCopy = backdrop.anchoredPosition;
            // Unity's Vector2 == is approximate equality, unlike the exact Equals above.
            if (initialCopy == position) return false;

            // Writes an offset value and then the requested one, so the final assignment always
            // changes the stored position.
            backdrop.anchoredPosition = position + Vector2.up;
            backdrop.anchoredPosition = position;
            return true;
        }

        /// <summary>
        /// Mobile or non-readable mode is fixed at 17. Otherwise the size is ceil(14 / scale)
        /// clamped to 17..28, with the scale floored at 0.1 so zero or negative values cannot
        /// divide by zero; scale 0.6 gives 24.
        /// </summary>
        private static int TargetLabelFontSize(float canvasScale, bool mobile, bool readable) =>
            mobile || !readable ? 17 : Mathf.Clamp(Mathf.CeilToInt(14f / Mathf.Max(0.1f, canvasScale)), 17, 28);

        /// <summary>
        /// The cap is min(340, max(1, safeWidth - 32)). In fit mode the width is ceil(preferred) +
        /// 18, at least 96 but never over the cap. For example, safe width 200 gives a cap of 168,
        /// and preferred 50 gives 96.
        /// </summary>
        private static float TargetLabelWidth(float preferredWidth, float safeWidth, bool fit)
        {
            float maximum = Mathf.Min(340f, Mathf.Max(1f, safeWidth - 32f));
            return fit ? Mathf.Min(maximum, Mathf.Max(96f, Mathf.Ceil(preferredWidth) + 18f)) : maximum;
        }

        private static string TargetExposureCopy(float remaining)
        {
            // Adds a fixed Korean suffix to the boss exposure text.
            return CombatHudText.BossExposure(remaining) + " · 정면 공격 보너스";
        }

        /// <summary>
        /// Rebuilds the obstacle list from scratch. The announcement counts only while it has text,
        /// and enemy bars count only when active in the hierarchy; with detailed avoidance off, a
        /// bar also needs its target label active.
        /// </summary>
        private void CollectTargetLabelObstacles() {
            targetLabelObstacles.Clear();
            AddTargetLabelObstacle(bossPanel);
            AddTargetLabelObstacle(objectivePanel);
            AddTargetLabelObstacle(combatStatusHud);
            AddTargetLabelObstacle(bossPhaseBanner);
            AddTargetLabelObstacle(bossPrismSweepSafetyLostPanel);
            AddTargetLabelObstacle(killConfirmation.rectTransform);
            AddTargetLabelObstacle(audioSubtitle.rectTransform);
            if (!string.IsNullOrEmpty(announcement.text)) AddTargetLabelObstacle(announcement.rectTransform);
            foreach (WorldBar bar in enemyBars) {
                if (!bar.Root.gameObject.activeInHierarchy || (!DetailedTargetAvoidanceEnabled && !bar.TargetLabel.gameObject.activeSelf)) continue;
                AddTargetLabelObstacle(bar.Root);
                AddTargetLabelObstacle(bar.TargetLabel.rectTransform);
            }
        }

        /// <summary>
        /// Builds candidate x and y coordinates: the clamped preferred point, both extremes, and
        /// points one unit past each obstacle edge, all clamped into the area. It tests every pair
        /// and keeps the one nearest the preferred point that overlaps no obstacle. It fails,
        /// leaving placed at preferred, when the size exceeds the area or every pair is blocked.
        /// </summary>
        private static bool TryFindWorldLabelPosition(Vector2 preferred, Vector2 size, Rect available, List<Rect> obstacles,
            List<float> xs, List<float> ys, out Vector2 placed) {
            placed = preferred;
            if (size.x > available.width || size.y > available.height) return false;
            var half = size * .5f;
            float minX = available.xMin + half.x, maxX = available.xMax - half.x;
            float minY = available.yMin + half.y, maxY = available.yMax - half.y;
            // The caller owns the scratch lists; they are cleared here so they can be reused
            // between calls.
            xs.Clear();
            ys.Clear();
            xs.Add(Mathf.Clamp(preferred.x, minX, maxX)); xs.Add(minX); xs.Add(maxX);
            ys.Add(Mathf.Clamp(preferred.y, minY, maxY)); ys.Add(minY); ys.Add(maxY);
            foreach (Rect obstacle in obstacles) {
                xs.Add(Mathf.Clamp(obstacle.xMin - half.x - 1f, minX, maxX));
                xs.Add(Mathf.Clamp(obstacle.xMax + half.x + 1f, minX, maxX));
                ys.Add(Mathf.Clamp(obstacle.yMin - half.y - 1f, minY, maxY));
                ys.Add(Mathf.Clamp(obstacle.yMax + half.y + 1f, minY, maxY));
            }
            bool found = false;
            float best = float.PositiveInfinity;
            foreach (float x in xs) foreach (float y in ys) {
                var point = new Vector2(x, y);
                float distance = (point - preferred).sqrMagnitude;
                // Only strictly closer points are tested, so on equal distance the earlier pair in
                // list order wins.
                if (distance >= best) continue;
                var rect = new Rect(point - half, size);
                bool blocked = false;
                foreach (Rect obstacle in obstacles) if (rect.Overlaps(obstacle)) { blocked = true; break; }
                if (blocked) continue;
                found = true; best = distance; placed = point;
            }
            return found;
        }

        /// <summary>
        /// Maps keys 1, 2, 3 or D-pad left, up, right to options 0, 1, 2; the first match in that
        /// order wins. A missing keyboard or gamepad is tolerated through null-conditional checks.
        /// </summary>
        private void HandleSpecialistRelicVoteInput()
        {
            var campaign = NetworkExpeditionState.Active;
            if (campaign?.SpecialistRelicVote.Active != true) return;
            Keyboard keyboard = Keyboard.current;
            Gamepad gamepad = Gamepad.current;
            int selection = -1;
            if (keyboard?.digit1Key.wasPressedThisFrame == true || gamepad?.dpad.left.wasPressedThisFrame == true) selection = 0;
            else if (keyboard?.digit2Key.wasPressedThisFrame == true || gamepad?.dpad.up.wasPressedThisFrame == true) selection = 1;
            else if (keyboard?.digit3Key.wasPressedThisFrame == true || gamepad?.dpad.right.wasPressedThisFrame == true) selection = 2;
            if (selection >= 0) campaign.SubmitSpecialistRelicVote(selection);
        }

        /// <summary>
        /// Resets text, size, color and rect on every call, then fills in the first matching state
        /// by priority. If nothing matches, the text stays empty, which also drops the announcement
        /// from the target label obstacles.
        /// </summary>
        private void UpdateAnnouncement()
        {
            announcement.text = string.Empty;
            announcement.fontSize = 22;
            announcement.color = new Color(.9f, .92f, 1f);
            announcement.rectTransform.anchoredPosition = new Vector2(0f, -22f);
            announcement.rectTransform.sizeDelta = new Vector2(1080, 42);
            if (game.IsBossCinematicPlaying)
            {
                announcement.text = CombatHudText.VictoryAnnouncement(game.IsBossFinisherActive && !game.BossFinisherImpactTriggered,
                    game.IsBossRewardCollected, game.IsBossRewardAttracting, game.BossDisplayName, game.BossRewardDisplayName, finisherBossReward);
                announcement.color = !game.BossFinisherImpactTriggered ? new Color(1f, .82f, .24f) : new Color(.48f, 1f, .82f);
            }
            else if (game.BossArrivalRemaining > 0f) {
                announcement.text = game.IsRiftWardenArrivalActive ? game.RiftWardenArrivalTitle :
                    game.IsSpecialistArrivalActive ? CombatHudText.SpecialistNotice(game.SpecialistArrivalTitle) :
                    CombatHudText.BossArrival(game.BossDisplayName);
                announcement.color = game.IsRiftWardenArrivalActive ? Color.Lerp(new Color(.25f, .88f, 1f), new Color(.82f, .42f, 1f), game.RiftWardenArrivalProgress) :
                    game.IsSpecialistArrivalActive ? game.SpecialistArrivalColor : new Color(1f, .45f, .58f);
                if (game.IsSpecialistArrivalActive) announcement.fontSize = 20;
            }
            else if (game.IsSpecialistPurificationActive) {
                announcement.text = CombatHudText.SpecialistNotice(game.SpecialistPurificationTitle);
                announcement.color = game.SpecialistPurificationColor;
                announcement.fontSize = 20;
            }
            else {
                var networkAnnouncementCampaign = NetworkExpeditionState.Active;
                // With no active campaign the vote state is default, and its Active flag is read
                // as false.
                NetworkSpecialistRelicVoteState relicVote = networkAnnouncementCampaign?.SpecialistRelicVote ?? default;
                if (relicVote.Active)
                {
                    // On mobile, or with the capture command-line flag, the vote text omits the
                    // countdown and the option names.
                    bool mobilePresentation = Application.isMobilePlatform || Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSpecialistRelicVoteVisualCapture") >= 0;
                    announcement.text = mobilePresentation
                        ? $"파티 강화 투표 · {networkAnnouncementCampaign.SpecialistRelicResponseCount}/{networkAnnouncementCampaign.SpecialistRelicVoterCount}명 응답"
                        : $"파티 강화 투표 {networkAnnouncementCampaign.SpecialistRelicVoteRemaining:0.0}초 · {networkAnnouncementCampaign.SpecialistRelicResponseCount}/{networkAnnouncementCampaign.SpecialistRelicVoterCount}명 응답 · [1] {BlessingCatalog.KoreanVoteName(relicVote.Offer(0))}  [2] {BlessingCatalog.KoreanVoteName(relicVote.Offer(1))}  [3] {BlessingCatalog.KoreanVoteName(relicVote.Offer(2))}";
                    announcement.color = new Color(.72f, .52f, 1f);
                    announcement.fontSize = 18;
                }
                else if (relicVote.Resolved && networkAnnouncementCampaign.SpecialistRelicVoteRemaining > 0f &&
                    relicVote.Winner >= 0 && relicVote.Winner <= 2)
                {
                    announcement.text = "파티 강화 · " + BlessingCatalog.KoreanVoteName(relicVote.Offer(relicVote.Winner)) + " 획득";
                    announcement.color = new Color(.48f, 1f, .82f);
                    announcement.fontSize = 20;
                }
                else
                {
                // Picks the telegraphing enemy with the highest warning priority; on a tie the
                // earlier one in the list is kept because the comparison is strict.
                EnemyAgent wind = null; foreach (EnemyAgent e in game.Enemies) if (e != null && e.IsTelegraphingAttack && (wind == null || e.AttackWarningPriority > wind.AttackWarningPriority)) wind = e;
                if (wind != null) {
                    bool sweepWarning = wind.CurrentWarningAction == NetworkEnemyAction.BossPrismSweep;
                    // The sweep route hint timer is cleared whenever the top warning is not a
                    // prism sweep.
                    if (!sweepWarning) sweepSafeRouteHintVisibleUntil = 0f;
                    string sweepRouteHint = sweepWarning ? SweepSafeRouteVisibilityHint(wind) : string.Empty;
                    announcement.text = PresentedBossAttackHeader(wind) + (sweepRouteHint.Length > 0 ? "\n" + sweepRouteHint : string.Empty);
                    // Priority 5 and above uses a deeper orange.
                    announcement.color = wind.AttackWarningPriority >= 5 ? new Color(1f, .68f, .28f) : new Color(1f, .78f, .38f);
                }
                else if (game.IsSpecialistPhasePresentationActive) {
                    announcement.text = CombatHudText.SpecialistNotice(game.SpecialistPhaseTitle);
                    announcement.color = game.SpecialistPhaseColor;
                    announcement.fontSize = 20;
                }
                else {
                    EnemyAgent execution = null;
                    // Takes the first boss that is alive, in an active final execution, and has
                    // time left.
                    foreach (EnemyAgent e in game.Enemies) if (e != null && e.IsBoss && !e.IsDying && e.IsFinalExecutionActive && e.FinalExecutionRemaining > 0f) { execution = e; break; }
                    if (execution != null) {
                        announcement.text = CombatHudText.ExecutionOpportunity(execution.FinalExecutionRemaining);
                        announcement.color = new Color(1f, .84f, .28f);
                    }
                    else if (NetworkEnemyAgent.FinalExecutionTimeoutAnnouncementRemaining > 0f) {
                        announcement.text = CombatHudText.ExecutionTimeout;
                        announcement.color = new Color(1f, .24f, .3f);
                    }
                    else if (NetworkEnemyAgent.TrinityBreakAnnouncementRemaining > 0f) {
                        announcement.text = CombatHudText.TrinityResult(false, NetworkEnemyAgent.BossRuneAdaptSummary);
                        if (!string.IsNullOrEmpty(NetworkEnemyAgent.BossRuneAdaptSummary)) announcement.fontSize = 19;
                        announcement.color = new Color(1f, .3f, .38f);
                    }
                    else if (NetworkEnemyAgent.TrinityClearAnnouncementRemaining > 0f) {
                        announcement.text = CombatHudText.TrinityResult(true, NetworkEnemyAgent.BossRuneAdaptSummary);
                        if (!string.IsNullOrEmpty(NetworkEnemyAgent.BossRuneAdaptSummary)) announcement.fontSize = 19;
                        announcement.color = new Color(.48f, 1f, .88f);
                    }
                    else if (NetworkEnemyAgent.BossRecoveryResumeAnnouncementRemaining > 0f) {
                        announcement.text = CombatHudText.BossResume(NetworkEnemyAgent.BossRecoveryResumeGraceRemaining);
                        announcement.fontSize = 19;
                        announcement.color = new Color(.48f, 1f, .88f);
                    }
                    else if (NetworkEnemyAgent.BossRecoveryPacingAnnouncementRemaining > 0f) {
                        announcement.text = CombatHudText.BossRecovery(NetworkEnemyAgent.BossRecoveryQueuedFollowUpPreserved);
                        announcement.fontSize = 19;
                        announcement.color = new Color(.42f, .72f, 1f);
                    }
                    else if (NetworkEnemyAgent.BossRuneAdaptAnnouncementRemaining > 0f) {
                        announcement.text = "보스 후속 공격 · " + NetworkEnemyAgent.BossRuneAdaptSummary;
                        announcement.fontSize = 19;
                        announcement.color = new Color(.72f, .48f, 1f);
                    }
                    else if (game.IsSpawnProtected && !game.DevelopmentPresentationCaptureActive) {
                        announcement.text = CombatHudText.SpawnProtection(game.SpawnProtectionRemaining);
                        announcement.color = new Color(.68f, 1f, 1f);
                    }
                    else if (game.WaveStartRemaining > 0f) announcement.text = $"구역 {game.Wave} · {game.CurrentRoomKoreanName}";
                    else if (game.PartyCommandRemaining > 0f) {
                        // The revive form is chosen when the command label starts with "REVIVE".
                        announcement.text = CombatHudText.PartyCommandNotice(game.PartyCommandKind,
                            game.PartyCommandLabel.StartsWith("REVIVE"), game.PartyCommandRemaining);
                        announcement.color = new Color(.42f, .9f, 1f);
                    }
                }
                }
            }
        }

        /// <summary>
        /// Gathers candidates in priority order (current target, specialists and elites,
        /// telegraphing enemies, then damaged, shielded or marked ones) and shows up to 5 on mobile
        /// or 7 elsewhere. Each is projected to the UI, nudged up to avoid earlier bars, and hidden
        /// if it overlaps an encounter panel.
        /// </summary>
        private void UpdateEnemyBars()
        {
            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            int shown = 0;
            enemyBarCandidates.Clear();
            enemyBarPositions.Clear();
            EnemyBarOverlapResolutions = EnemyBarResidualOverlaps = 0;
            TargetEnemyBarPrioritized = TargetEnemyBarContrastReady = false;
            EnemyAgent target = game.Player.PresentationTarget;
            AddEnemyHealthBarCandidate(target);
            foreach (EnemyAgent enemy in game.Enemies) if (enemy != null && (enemy.IsRoomSpecialist || enemy.IsElite)) AddEnemyHealthBarCandidate(enemy);
            foreach (EnemyAgent enemy in game.Enemies) if (enemy != null && enemy.IsTelegraphingAttack) AddEnemyHealthBarCandidate(enemy);
            foreach (EnemyAgent enemy in game.Enemies) if (enemy != null && (enemy.HealthFraction < .999f || enemy.ShieldFraction > 0f || enemy.IsRiftMarked)) AddEnemyHealthBarCandidate(enemy);
            int limit = Application.isMobilePlatform ? 5 : 7;
            if (camera != null) foreach (EnemyAgent enemy in enemyBarCandidates) { if (shown >= limit) break;
                // Anchors the bar above the enemy, higher for bosses (2.8 versus 1.7).
                Vector3 screen = camera.WorldToScreenPoint(enemy.transform.position + Vector3.up * (enemy.IsBoss ? 2.8f : 1.7f));
                // Points behind the camera (z <= 0) or failed projections are skipped without
                // using a slot.
                if (screen.z <= 0f || !TryProject(screen, out Vector2 baseUi)) continue; var ui = baseUi;
                // Up to five upward nudges of 17 when within 74 horizontally and 15 vertically of
                // a placed bar. For example, a bar at (120, 55) near one at (100, 50) moves to
                // (120, 72) and is then clear.
                for (int attempt = 0; attempt < 5; attempt++) { bool occupied = false; foreach (Vector2 existing in enemyBarPositions)
                    if (Mathf.Abs(ui.x - existing.x) < 74f && Mathf.Abs(ui.y - existing.y) < 15f) { occupied = true; break; }
                    if (!occupied) break; ui = new Vector2(ui.x, ui.y + 17f); }
                // The pool index is the shown count, so a bar hidden below is reused by the next
                // candidate.
                WorldBar bar = GetEnemyBar(shown); bar.Root.gameObject.SetActive(true); bar.Root.anchoredPosition = ui;
                bar.Update(enemy, Mathf.Clamp01(enemy.CombatDurabilityFraction));
                bool targeted = enemy == game.Player.PresentationTarget;
                bar.SetTargeted(targeted, game.Player.IsAttackTargetLocked);
                // The fill color follows this priority: shield, rift mark, specialist, elite,
                // targeted, default.
                bar.Fill.color = enemy.ShieldFraction > 0f ? new Color(.2f, .78f, 1f) : enemy.IsRiftMarked ? new Color(.76f, .36f, 1f) :
                    enemy.IsRoomSpecialist ? new Color(1f, .58f, .16f) :
                    enemy.IsElite ? new Color(1f, .52f, .18f) :
                    targeted ? new Color(1f, .58f, .08f) : new Color(.55f, .9f, 1f);
                bar.Root.sizeDelta = enemy.IsRoomSpecialist ? new Vector2(targeted ? 122 : 108, targeted ? 13 : 11) :
                    enemy.IsElite ? new Vector2(targeted ? 104 : 92, targeted ? 12 : 10) : new Vector2(targeted ? 78 : 66, targeted ? 10 : 8);
                // Since && binds tighter than ||, the bar is hidden if its 8-padded bounds hit an
                // encounter panel, or, when targeted, its label's bounds do.
                if (TryHudRect(bar.Root, out Rect occupiedBounds, 8f) && OverlapsEncounterPanel(occupiedBounds) ||
                    (targeted && TryHudRect(bar.TargetLabel.rectTransform, out Rect occupiedLabelBounds, 8f) && OverlapsEncounterPanel(occupiedLabelBounds)))
                { bar.Root.gameObject.SetActive(false); continue; } shown++;
                // Counts bars moved more than half a unit from their projected point.
                if (Vector2.Distance(baseUi, ui) > .5f) EnemyBarOverlapResolutions++;
                // A bar still overlapping after five nudges is counted as a residual overlap.
                foreach (Vector2 existing in enemyBarPositions)
                    if (Mathf.Abs(ui.x - existing.x) < 74f && Mathf.Abs(ui.y - existing.y) < 15f) { EnemyBarResidualOverlaps++; break; }
                // The target counts as prioritized only when it is the first bar shown.
                enemyBarPositions.Add(ui); if (targeted && shown == 1) TargetEnemyBarPrioritized = true; if (targeted && bar.TargetContrastReady) TargetEnemyBarContrastReady = true; }
            EnemyBarsVisible = shown;
            // Deactivates pooled bars beyond those used this update.
            for (int i = shown; i < enemyBars.Count; i++) enemyBars[i].Root.gameObject.SetActive(false);
            // Records unpadded bounds for each shown bar and its label, for later overlap checks.
            enemyHealthBarBounds.Clear();
            for (int i = 0; i < shown; i++) {
                WorldBar bar = enemyBars[i];
                if (TryHudRect(bar.Root, out Rect barBounds, 0f)) enemyHealthBarBounds.Add(barBounds);
                if (TryHudRect(bar.TargetLabel.rectTransform, out Rect labelBounds, 0f)) enemyHealthBarBounds.Add(labelBounds);
            }
        }
    }
}
