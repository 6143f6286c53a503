/*
 * Runs development-time checks on the party HUD, the pause overlay and the combat status readouts,
 * and returns pass/fail flags and diagnostic strings. Most checks measure RectTransform bounds
 * relative to safeRoot or a parent panel. They count containment failures, overlapping pairs and
 * text whose preferred height exceeds its rect. The enemy-reveal and pause-navigation checks
 * temporarily change live state, such as an enemy's position, the reveal hold or the event-system
 * selection, and put it back before returning. Occlusion checks project screen rects through
 * Camera.main and the EnemyAttackTelegraph scoring helpers, so they return false or placeholder
 * text when no main camera exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Adds one error per failed rule and returns true only when the total is zero. The rules
        /// are: the panel leaves safeRoot, a font lacks a Hangul syllable, a Text is taller than
        /// its rect, a row's identity label uses rich text or a non-emphasis font, or visible parts
        /// overlap or escape their parent.
        /// </summary>
        public bool DevelopmentPartyKoreanFits(out int errors)
        {
            errors = 0;
            // Bounds are taken in safeRoot's local space so they can be compared directly with
            // safeRoot.rect, and both corners must lie inside it.
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            if (!safeRoot.rect.Contains(bounds.min) || !safeRoot.rect.Contains(bounds.max)) errors++;
            foreach (var text in partyPanel.GetComponentsInChildren<Text>())
            {
                // Requesting the string first makes the font rasterise its glyphs at this size and
                // style before HasCharacter is queried.
                text.font.RequestCharactersInTexture(text.text, text.fontSize, text.fontStyle);
                foreach (char character in text.text)
                    if (character >= '\uAC00' && character <= '\uD7A3' && !text.font.HasCharacter(character)) errors++;
                // The 0.5 allowance absorbs rounding in preferredHeight; for example, preferred
                // 40.4 in a 40-high rect passes and 40.6 fails.
                if (text.preferredHeight > text.rectTransform.rect.height + 0.5f) errors++;
            }
            // The title is always measured, while buttons and rows join only when their own
            // activeSelf is set, so hidden controls can't cause overlap errors.
            var checkedRects = new List<RectTransform> { partyTitleText.rectTransform };
            foreach (var button in new[] { partyReadyButton, partyLockButton, partyTransferButton })
                if (button.gameObject.activeSelf) checkedRects.Add(button.GetComponent<RectTransform>());
            foreach (var button in partyKickButtons)
                if (button.gameObject.activeSelf) checkedRects.Add(button.GetComponent<RectTransform>());
            foreach (var row in partyHudRows)
            {
                if (!row.Root.gameObject.activeSelf) continue;
                checkedRects.Add(row.Root);
                if (row.Identity.supportRichText || row.Identity.font != AscentUiFonts.Emphasis) errors++;
                // Each row is first checked internally against its own root. The fill images'
                // parents are measured rather than the fills, so the bar track must fit and not
                // overlap, whatever the fill amount.
                errors += CountLayoutErrors(row.Root, new[] { row.Identity.rectTransform,
                    row.Health.rectTransform, row.Skill.rectTransform, (RectTransform)row.HealthFill.transform.parent,
                    (RectTransform)row.SkillFill.transform.parent });
            }
            // The panel-level pass compares the title, active buttons and active rows pairwise,
            // and each overlapping pair adds one error.
            errors += CountLayoutErrors(partyPanel, checkedRects.ToArray());
            return errors == 0;
        }

        /// <summary>
        /// Diagnostic companion to DevelopmentPartyKoreanFits that lists each Text exceeding its
        /// rect by more than 0.5 as parent/name:preferred/actual. It also reports the panel's
        /// vertical span against safeRoot's, without checking glyphs or overlaps.
        /// </summary>
        public string DevelopmentPartyKoreanFitDetail()
        {
            var overflows = new List<string>();
            foreach (var text in partyPanel.GetComponentsInChildren<Text>())
                if (text.preferredHeight > text.rectTransform.rect.height + 0.5f)
                    overflows.Add($"{text.transform.parent.name}/{text.name}:{text.preferredHeight:0.0}/{text.rectTransform.rect.height:0.0}");
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            return $"panel={bounds.min.y:0.0}-{bounds.max.y:0.0} safe={safeRoot.rect.yMin:0.0}-{safeRoot.rect.yMax:0.0} clipped={string.Join(",", overflows)}";
        }

        /// <summary>
        /// Reports the panel rect in safeRoot space, the obstacle from recoveryWorldUi and whether
        /// they collide. room is the panel's bottom above safeRoot's bottom minus a 12-unit margin;
        /// for example, panel yMin -300 with safe yMin -400 gives room=88.
        /// </summary>
        public string DevelopmentPartyEncounterAvoidanceDetail()
        {
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            var rect = Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);
            bool colliding = recoveryWorldUi.TryOverlappingPartyHudObstacle(partyPanel, out var obstacle);
            return $"party={rect.xMin:0},{rect.yMin:0}-{rect.xMax:0},{rect.yMax:0} obstacle={obstacle.xMin:0},{obstacle.yMin:0}-{obstacle.xMax:0},{obstacle.yMax:0} collides={colliding} room={rect.yMin - safeRoot.rect.yMin - 12f:0}";
        }

        /// <summary>
        /// Only sets the flag; nothing here refreshes the backdrops.
        /// </summary>
        public void DevelopmentSetPartyOpaqueComparison(bool enabled)
        {
            developmentForceOpaquePartyBackdrops = enabled;
        }

        /// <summary>
        /// Writes the panel Image alpha to backdrop and returns PartyEnemyBodyCoverage for the
        /// panel's screen rect. Both fall back to 0 when the panel is missing, and coverage also
        /// reads 0 while the panel is inactive in the hierarchy.
        /// </summary>
        public float DevelopmentPartyEnemyBodySample(out float backdrop)
        {
            backdrop = partyPanel != null
                ? partyPanel.GetComponent<Image>().color.a
                : 0f;
            return partyPanel != null && partyPanel.gameObject.activeInHierarchy
                ? PartyEnemyBodyCoverage(Camera.main, PartyScreenRect())
                : 0f;
        }

        /// <summary>
        /// Moves a live enemy under the party panel to confirm the backdrops switch to the reveal
        /// alphas, 0.48 on the panel and 0.58 on the first row. It then checks that the panel keeps
        /// 0.48 after the enemy moves back.
        /// </summary>
        public bool DevelopmentCompactPartyEnemyRevealContract(out string detail)
        {
            detail = "enemy=missing";
            var camera = Camera.main;
            // Needs at least two visible members, a main camera, a game and placement reason
            // "evaluated"; otherwise it returns false with detail still enemy=missing.
            if (PartyHudVisibleMembers < 2 || camera == null || game == null
                || partyHudPlacementReason != "evaluated") return false;
            EnemyAgent enemy = null;
            // Takes the first living non-boss enemy and falls back to a living boss only when
            // there is none.
            foreach (var candidate in game.Enemies)
                if (candidate != null && !candidate.IsDying && !candidate.IsBoss) { enemy = candidate; break; }
            if (enemy == null)
                foreach (var candidate in game.Enemies)
                    if (candidate != null && !candidate.IsDying) { enemy = candidate; break; }
            if (enemy == null) return false;
            var party = PartyScreenRect();
            var originalPosition = enemy.transform.position;
            float originalHold = partyHudEnemyRevealUntil;
            // Casts from a screen point 24 pixels inside the panel's left edge, at its vertical
            // centre, onto a horizontal plane through the enemy's current position, so the moved
            // enemy keeps its height.
            var ray = camera.ScreenPointToRay(new Vector3(party.xMin + 24f, party.center.y, 0f));
            var floor = new Plane(Vector3.up, originalPosition);
            // A ray parallel to the plane or pointing away from it has no hit, and the check gives
            // up before touching any state.
            if (!floor.Raycast(ray, out float hit)) return false;
            try
            {
                enemy.transform.position = ray.GetPoint(hit);
                float body = PartyEnemyBodyCoverage(camera, party);
                // Both SetPartyCombatBackdrops calls pass the same arguments, so only the enemy's
                // position differs between the reveal and held measurements.
                SetPartyCombatBackdrops(false, true);
                bool revealed = Mathf.Approximately(partyPanel.GetComponent<Image>().color.a, 0.48f)
                    && Mathf.Approximately(partyHudRows[0].Root.GetComponent<Image>().color.a, 0.58f);
                // The enemy is put back before the second call, so held shows whether the panel
                // alpha stays at 0.48 once the enemy is gone.
                enemy.transform.position = originalPosition;
                SetPartyCombatBackdrops(false, true);
                bool held = Mathf.Approximately(partyPanel.GetComponent<Image>().color.a, 0.48f);
                detail = $"coverage={body:0.00} revealed={revealed} held={held}";
                // Passes only when the moved enemy covers at least 0.25 of the panel sample, the
                // reveal alphas appeared and the panel alpha held.
                return body >= 0.25f && revealed && held;
            }
            finally
            {
                // Runs on every exit, including exceptions. It restores the position and the saved
                // partyHudEnemyRevealUntil, then reapplies the backdrops with the current
                // partyHudWarningUnderPanel value.
                enemy.transform.position = originalPosition;
                partyHudEnemyRevealUntil = originalHold;
                SetPartyCombatBackdrops(partyHudWarningUnderPanel, true);
            }
        }

        /// <summary>
        /// The detail string is computed before any early return, so callers get the occlusion
        /// report even when a precondition fails.
        /// </summary>
        public bool DevelopmentCompactPartyBossWarningSafe(out string detail)
        {
            detail = DevelopmentPartyWorldOcclusionDetail();
            // Only the three listed placement reasons count as a settled layout, and any other
            // value fails the check.
            if (partyPanel == null || !partyPanel.gameObject.activeInHierarchy
                || (partyHudPlacementReason != "evaluated"
                    && partyHudPlacementReason != "lower-ui-obstacle"
                    && partyHudPlacementReason != "no-lower-room")) return false;
            var camera = Camera.main;
            if (camera == null || game?.Player == null) return false;
            var party = PartyScreenRect();
            EnemyAttackTelegraph.DevelopmentScreenCoverage(camera, party, out _, out _, out int overlappingWarnings);
            // Passes when the hero has no projected body rect or when that rect doesn't overlap
            // the party rect.
            bool reservedWarningClear = !TryPartyScreenBody(camera, game.Player.transform, 1.8f, out var heroBody)
                || !party.Overlaps(heroBody);
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            bool separatedFromEdgeCues = recoveryWorldUi == null || !recoveryWorldUi.OverlapsEdgeGuidance(
                Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y), partyPanel);
            // With fewer than two members shown, both contrast rules are waived. Otherwise, any
            // overlapping warning needs panel alpha at most 0.24, and enemy coverage of 0.25 or
            // more needs alpha at most 0.48; alpha 0.30 with one overlapping warning fails.
            bool transparentWorldOverlap = PartyHudVisibleMembers < 2 || overlappingWarnings == 0
                || partyPanel.GetComponent<Image>().color.a <= 0.24f;
            float enemyBody = PartyEnemyBodyCoverage(camera, party);
            bool blockingEnemyContrast = PartyHudVisibleMembers < 2 || enemyBody < 0.25f
                || partyPanel.GetComponent<Image>().color.a <= 0.48f;
            return reservedWarningClear
                   && separatedFromEdgeCues && transparentWorldOverlap && blockingEnemyContrast
                   && (recoveryWorldUi == null || recoveryWorldUi.DevelopmentAudioSubtitlePartySeparated);
        }

        /// <summary>
        /// Returns true when attack warnings touch both the upper and lower candidate rects, so
        /// neither placement avoids them. softened reports whether the panel alpha is already at or
        /// below 0.24.
        /// </summary>
        public bool DevelopmentCompactPartyUnavoidableWarning(out bool softened)
        {
            softened = false;
            var camera = Camera.main;
            if (camera == null || partyPanel == null || !partyPanel.gameObject.activeInHierarchy) return false;
            EnemyAttackTelegraph.DevelopmentScreenCoverage(camera, partyHudUpperScreenRect, out _, out _, out int upper);
            EnemyAttackTelegraph.DevelopmentScreenCoverage(camera, partyHudLowerScreenRect, out _, out _, out int lower);
            softened = partyPanel.GetComponent<Image>().color.a <= 0.24f;
            return upper > 0 && lower > 0;
        }

        /// <summary>
        /// Times pairs of ScreenOcclusionScore calls on the upper and lower rects. It needs an
        /// active panel with two or more members and at least one active telegraph.
        /// </summary>
        public bool DevelopmentMeasurePartyWarningProjection(int iterations, out double microsecondsPerPair)
        {
            microsecondsPerPair = 0;
            var camera = Camera.main;
            if (camera == null || partyPanel == null || !partyPanel.gameObject.activeInHierarchy
                || PartyHudVisibleMembers < 2 || EnemyAttackTelegraph.ActiveCount == 0) return false;
            // Clamping to 1..256 keeps the divisor below from being zero; for example, 0 becomes 1
            // and 1000 becomes 256.
            iterations = Mathf.Clamp(iterations, 1, 256);
            // One untimed warm-up pair keeps first-call costs out of the measurement.
            EnemyAttackTelegraph.ScreenOcclusionScore(camera, partyHudUpperScreenRect, out _);
            EnemyAttackTelegraph.ScreenOcclusionScore(camera, partyHudLowerScreenRect, out _);
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            for (int index = 0; index < iterations; index++)
            {
                EnemyAttackTelegraph.ScreenOcclusionScore(camera, partyHudUpperScreenRect, out _);
                EnemyAttackTelegraph.ScreenOcclusionScore(camera, partyHudLowerScreenRect, out _);
            }
            // Converts ticks to microseconds and averages per pair; 20,000 ticks at a frequency of
            // 10,000,000 over 100 iterations gives 20 microseconds per pair.
            microsecondsPerPair = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1_000_000.0
                / System.Diagnostics.Stopwatch.Frequency / iterations;
            // A zero elapsed reading from a coarse timer yields 0 and fails the check.
            return microsecondsPerPair > 0 && !double.IsNaN(microsecondsPerPair)
                   && !double.IsInfinity(microsecondsPerPair);
        }

        /// <summary>
        /// Builds one log line from projected screen rects. It covers placement, backdrop alpha,
        /// occlusion scores, warning counts for the upper, lower and current rects, switch
        /// counters, and counts of on-screen network enemies and bosses.
        /// </summary>
        public string DevelopmentPartyWorldOcclusionDetail()
        {
            // Fixed tokens replace the report when the panel is hidden or no main camera exists.
            if (partyPanel == null || !partyPanel.gameObject.activeInHierarchy) return "party=hidden";
            var camera = Camera.main;
            if (camera == null) return "camera=missing";
            var party = PartyScreenRect();
            EnemyAttackTelegraph.DevelopmentScreenCoverage(camera, partyHudUpperScreenRect, out int upperWarnings, out _, out int upperHighWarnings);
            EnemyAttackTelegraph.DevelopmentScreenCoverage(camera, partyHudLowerScreenRect, out int lowerWarnings, out _, out int lowerHighWarnings);
            EnemyAttackTelegraph.DevelopmentScreenCoverage(camera, party, out int partyWarnings, out int partySegments, out int partyHighWarnings);
            Rect heroBody = default;
            bool heroValid = game != null && game.Player != null
                             && TryPartyScreenBody(camera, game.Player.transform, 1.8f, out heroBody);
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            var partyRect = Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);
            bool separatedFromEdgeCues = recoveryWorldUi != null
                && recoveryWorldUi.OverlapsEdgeGuidance(partyRect, partyPanel);
            int enemies = 0, visibleEnemies = 0, bosses = 0;
            var visibleRects = new List<string>();
            // Scans every NetworkEnemyAgent in the scene without sorting and skips those that are
            // not spawned.
            foreach (var networkEnemy in Object.FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
            {
                if (networkEnemy == null || !networkEnemy.IsSpawned) continue;
                var screen = camera.WorldToScreenPoint(networkEnemy.transform.position);
                // Skips points behind the camera (z <= 0) or outside the pixel screen, so
                // enemiesVisible counts only on-screen agents.
                if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height) continue;
                enemies++;
                // Only enemies whose projected body rect can be computed add to the overlap
                // counts, the boss count and the listed bounds.
                if (!TryPartyScreenBody(camera, networkEnemy.transform, 1.8f, out var body)) continue;
                visibleEnemies++;
                if (networkEnemy.IsBossEnemy) bosses++;
                visibleRects.Add($"{body.xMin:0},{body.yMin:0}-{body.xMax:0},{body.yMax:0}");
            }
            // minInterval prints n/a until there have been at least two combat switches, since a
            // single switch has no interval.
            return $"party={party.xMin:0},{party.yMin:0}-{party.xMax:0},{party.yMax:0} placement={(partyHudLoweredForCombat ? "lower" : "upper")} reason={partyHudPlacementReason} backdrop={partyPanel.GetComponent<Image>().color.a:0.00} bodyCoverage={PartyEnemyBodyCoverage(camera, party):0.00} score={partyHudUpperOcclusion:0.00}/{partyHudLowerOcclusion:0.00}/{PartyWorldOcclusionScore(camera, party):0.00} warningScore={EnemyAttackTelegraph.ScreenOcclusionScore(camera, partyHudUpperScreenRect):0.00}/{EnemyAttackTelegraph.ScreenOcclusionScore(camera, partyHudLowerScreenRect):0.00} warnings={upperWarnings}/{lowerWarnings}/{partyWarnings}/{partySegments} highWarnings={upperHighWarnings}/{lowerHighWarnings}/{partyHighWarnings} switches={partyHudCombatSwitches}/{partyHudEmergencySwitches} minInterval={(partyHudCombatSwitches < 2 ? "n/a" : partyHudMinimumSwitchInterval.ToString("0.00"))} edgeOverlap={separatedFromEdgeCues} heroOverlap={heroValid} enemiesVisible={enemies} enemiesOverlap={visibleEnemies} bossesOverlap={bosses} bounds={string.Join(";", visibleRects)} sample=projected-body";
        }

        /// <summary>
        /// The general pause view is refreshed before the party pause view, so the party layout is
        /// applied over the pause state just set.
        /// </summary>
        public void DevelopmentPreviewPartyPause(bool visible)
        {
            fallbackPauseVisible = visible;
            RefreshPausePresentation();
            RefreshPartyPausePresentation();
        }

        /// <summary>
        /// Passes when the party panel is drawn after the pause backdrop and sits at least 12 units
        /// horizontally from the pause panel. Both panels must lie in safeRoot, the resume and
        /// ready buttons must link right and left, and selecting the ready button must survive a
        /// refresh.
        /// </summary>
        public bool DevelopmentPartyPauseNavigationFits(out string detail)
        {
            RefreshPartyPausePresentation();
            var partyBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            var pauseBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, pausePanel);
            // Either side-by-side order counts; with pause max x at 100, party min x of 112 passes
            // and 111 fails.
            bool separated = pauseBounds.max.x + 12f <= partyBounds.min.x || partyBounds.max.x + 12f <= pauseBounds.min.x;
            // In Unity UI a later sibling renders above earlier ones, so this means the party
            // panel draws over the pause backdrop.
            bool inFront = partyPanel.GetSiblingIndex() > pauseBackdrop.GetSiblingIndex();
            bool framed = safeRoot.rect.Contains(partyBounds.min) && safeRoot.rect.Contains(partyBounds.max)
                          && safeRoot.rect.Contains(pauseBounds.min) && safeRoot.rect.Contains(pauseBounds.max);
            bool reachable = resumeButton.navigation.selectOnRight == partyReadyButton && partyReadyButton.navigation.selectOnLeft == (Selectable)resumeButton;
            // The current selection is saved and restored so the check doesn't leave focus on the
            // ready button. Without an EventSystem the null-conditional calls do nothing and
            // retained is false.
            var previousSelection = EventSystem.current?.currentSelectedGameObject;
            EventSystem.current?.SetSelectedGameObject(partyReadyButton.gameObject);
            // Refreshing both presentations after selecting shows whether refresh code moves or
            // clears the selection.
            RefreshPausePresentation();
            RefreshPartyPausePresentation();
            bool retained = EventSystem.current?.currentSelectedGameObject == partyReadyButton.gameObject;
            EventSystem.current?.SetSelectedGameObject(previousSelection);
            detail = $"front={inFront} separated={separated} framed={framed} reachable={reachable} retained={retained}";
            return inFront && separated && framed && reachable && retained;
        }

        /// <summary>
        /// Expects the pause to be closed with its backdrop inactive and the party panel back at
        /// partyPanelBaseSiblingIndex. The pause panel must be anchored within 0.1 units of the
        /// origin, and the ready and lock buttons must be hidden.
        /// </summary>
        public bool DevelopmentPartyPauseRestored(out string detail)
        {
            RefreshPartyPausePresentation();
            bool closed = !PauseMenuOpen && !pauseBackdrop.gameObject.activeSelf;
            bool restored = partyPanel.GetSiblingIndex() == partyPanelBaseSiblingIndex;
            bool pauseCentered = pausePanel.anchoredPosition.sqrMagnitude < 0.01f;
            bool managementHidden = !partyReadyButton.gameObject.activeSelf && !partyLockButton.gameObject.activeSelf;
            detail = $"closed={closed} order={partyPanel.GetSiblingIndex()}/{partyPanelBaseSiblingIndex} centered={pauseCentered} managementHidden={managementHidden}";
            return closed && restored && pauseCentered && managementHidden;
        }

        /// <summary>
        /// In parent's space, counts each part whose bounds leave parent.rect and each overlapping
        /// pair once, by comparing every part with those before it. Three mutually overlapping
        /// parts give 3 errors, and active state is not consulted.
        /// </summary>
        private static int CountLayoutErrors(RectTransform parent, RectTransform[] parts)
        {
            int errors = 0;
            var rects = new Rect[parts.Length];
            for (int index = 0; index < parts.Length; index++)
            {
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parent, parts[index]);
                if (!parent.rect.Contains(bounds.min) || !parent.rect.Contains(bounds.max)) errors++;
                rects[index] = new Rect(bounds.min.x, bounds.min.y, bounds.size.x, bounds.size.y);
                for (int previous = 0; previous < index; previous++)
                    if (rects[index].Overlaps(rects[previous])) errors++;
            }
            return errors;
        }

        /// <summary>
        /// Fails early unless health uses the emphasis font and ability text uses the body font. It
        /// then fails on the first Hangul syllable that one of the seven combat texts' fonts lacks
        /// after its glyphs are requested.
        /// </summary>
        public bool DevelopmentCombatKoreanGlyphsReady()
        {
            if (healthText.font != AscentUiFonts.Emphasis || abilityText.font != AscentUiFonts.Body) return false;
            foreach (var text in new[] { titleText, statusText, healthText, abilityText, waveText, comboText, buildText })
            {
                text.font.RequestCharactersInTexture(text.text, text.fontSize, text.fontStyle);
                foreach (char character in text.text)
                    if (character >= '\uAC00' && character <= '\uD7A3' && !text.font.HasCharacter(character)) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the status text lacks the padded HP segment and the health text equals what
        /// CombatHudText.Health builds from the player's health, downed, revive and timer state. A
        /// missing player or text gives false.
        /// </summary>
        public bool DevelopmentVitalReadoutUnambiguous =>
            game?.Player != null && statusText != null && healthText != null
            && !statusText.text.Contains("    HP ")
            && healthText.text == CombatHudText.Health(
                game.Player.Health, game.Player.MaxHealth, game.Player.IsDowned,
                game.Player.DownedReviveProgress, game.Player.HasDownedTimer,
                game.Player.DownedTimeRemaining);

        /// <summary>
        /// Uses the wave readout's rendered lines to confirm that the count following the second
        /// label is not split across lines.
        /// </summary>
        public bool DevelopmentWardenWaveReadoutGrouped
        {
            get
            {
                if (waveText == null) return false;
                string wave = waveText.text;
                // Accepts either of two prefix forms, differing only in whether the second label
                // follows a newline or a spaced U+00B7 separator.
                bool threeRows = wave.StartsWith("\uD504\uB9AC\uC998 \uC131\uC18C\n\uB0A8\uC740 \uC801 ", StringComparison.Ordinal)
                                 || wave.StartsWith("\uD504\uB9AC\uC998 \uC131\uC18C  \u00B7  \uB0A8\uC740 \uC801 ", StringComparison.Ordinal);
                if (!threeRows) return false;
                // wardenIndex marks the second label, and countEnd is the next newline after it or
                // the end of the text, bounding the count segment.
                int wardenIndex = wave.IndexOf("\uB0A8\uC740 \uC801 ", StringComparison.Ordinal);
                int countEnd = wave.IndexOf('\n', wardenIndex);
                if (countEnd < 0) countEnd = wave.Length;
                // cachedTextGenerator.lines holds the last generated layout, so an empty list
                // means nothing has been laid out yet and the check fails.
                var lines = waveText.cachedTextGenerator.lines;
                if (lines.Count == 0) return false;
                foreach (UILineInfo line in lines)
                {
                    // A rendered line may start inside the count segment only at wardenIndex, and
                    // only when a newline precedes it; any other start there means wrapping split
                    // the segment.
                    bool continuesCount = line.startCharIdx > 0 && line.startCharIdx < countEnd
                        && (line.startCharIdx != wardenIndex || wave[wardenIndex - 1] != '\n');
                    if (continuesCount) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Prints the text with newlines escaped as backslash-n, followed by the generator's line
        /// count, for logs.
        /// </summary>
        public string DevelopmentWaveReadoutLayout =>
            waveText == null ? "missing"
                : $"{waveText.text.Replace("\n", "\\n")} lines={waveText.cachedTextGenerator.lineCount}";

        /// <summary>
        /// The match includes a leading newline, so the event text must begin its own line in the
        /// wave readout, not merely appear somewhere.
        /// </summary>
        public bool DevelopmentWaveEventGrouped => waveText != null
            && waveText.text.Contains("\n\uC0BC\uC911 \uC5F0\uACC4 \uBC1C\uB3D9 \u00B7 LUMI + BRAM + NOX");

        /// <summary>
        /// As with the event check, the command text must start a new line to count as grouped.
        /// </summary>
        public bool DevelopmentEvadeCommandGrouped => waveText != null
            && waveText.text.Contains("\n\uBA85\uB839 \uC704\uD5D8 \uD68C\uD53C ");

        /// <summary>
        /// Returns the fraction of the safe area covered by the status panel's rect; for example,
        /// 400 x 300 over 1600 x 900 gives about 0.083.
        /// </summary>
        public float DevelopmentCombatStatusCoverage
        {
            get
            {
                // Missing roots or a zero-size safe area return 0 instead of dividing by zero.
                if (statusPanel == null || safeRoot == null || safeRoot.rect.width <= 0f || safeRoot.rect.height <= 0f) return 0f;
                return statusPanel.rect.width * statusPanel.rect.height / (safeRoot.rect.width * safeRoot.rect.height);
            }
        }

        /// <summary>
        /// Overload that discards the detail string.
        /// </summary>
        public bool DevelopmentCombatStatusTextFits(out int clipped)
        {
            return DevelopmentCombatStatusTextFits(out clipped, out _);
        }

        /// <summary>
        /// clipped totals text faults, a status panel escaping safeRoot and overlapping pairs,
        /// while detail keeps only the first fault found.
        /// </summary>
        public bool DevelopmentCombatStatusTextFits(out int clipped, out string detail)
        {
            clipped = 0;
            detail = string.Empty;
            if (statusPanel == null || !statusPanel.gameObject.activeInHierarchy)
            {
                detail = "combat status inactive";
                return false;
            }
            foreach (var text in new[] { titleText, statusText, abilityText, healthText, comboText, waveText, buildText, combatEventText })
            {
                // Inactive or empty texts are skipped, so hidden readouts never count as clipped.
                if (!text.gameObject.activeInHierarchy || string.IsNullOrEmpty(text.text)) continue;
                var rect = text.rectTransform;
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(statusPanel, rect);
                // Each text must wrap horizontally, fit its preferred height within 0.5 units and
                // stay inside statusPanel, and at most one fault is counted per text.
                if (text.horizontalOverflow != HorizontalWrapMode.Wrap || text.preferredHeight > rect.rect.height + 0.5f
                    || !statusPanel.rect.Contains(bounds.min) || !statusPanel.rect.Contains(bounds.max))
                {
                    clipped++;
                    if (detail.Length == 0)
                        detail = $"{text.name} preferred={text.preferredHeight:0.0} actual={rect.rect.height:0.0} bounds={bounds.min}/{bounds.max}";
                }
            }
            var statusBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, statusPanel);
            if (!safeRoot.rect.Contains(statusBounds.min) || !safeRoot.rect.Contains(statusBounds.max))
            {
                clipped++;
                if (detail.Length == 0) detail = $"status outside safe area {statusBounds.min}/{statusBounds.max}";
            }

            // The health bar is measured through its fill's parent, and comboRoot and
            // partyBoonStrip join the texts, so bars and strips also can't overlap the labels.
            var rects = new[] {
                titleText.rectTransform, statusText.rectTransform, abilityText.rectTransform, healthText.rectTransform,
                (RectTransform)healthFill.transform.parent, comboText.rectTransform, comboRoot,
                waveText.rectTransform, partyBoonStrip, buildText.rectTransform, combatEventText.rectTransform
            };
            for (int first = 0; first < rects.Length; first++)
            {
                for (int second = first + 1; second < rects.Length; second++)
                {
                    // Each pair is checked once because second always exceeds first, and an
                    // inactive member excludes the pair; eleven active rects give 55 comparisons.
                    if (!rects[first].gameObject.activeInHierarchy || !rects[second].gameObject.activeInHierarchy) continue;
                    var a = RectTransformUtility.CalculateRelativeRectTransformBounds(statusPanel, rects[first]);
                    var b = RectTransformUtility.CalculateRelativeRectTransformBounds(statusPanel, rects[second]);
                    var aRect = new Rect(a.min.x, a.min.y, a.size.x, a.size.y);
                    if (aRect.Overlaps(new Rect(b.min.x, b.min.y, b.size.x, b.size.y)))
                    {
                        clipped++;
                        if (detail.Length == 0) detail = $"{rects[first].name} overlaps {rects[second].name}";
                    }
                }
            }

            return clipped == 0;
        }
    }
}
