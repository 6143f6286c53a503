/*
 * Drives the edge-of-screen warning panels and the development-only layout checks that verify
 * them. UpdateOffscreenThreats picks telegraphing enemies outside the combat viewport and ranks
 * them. It fills up to three pooled DangerIndicator panels with direction, attack and distance
 * text. UpdateBossRuneAdaptOffscreen and UpdateBossRecoveryResumeOffscreen each drive one
 * dedicated indicator from static NetworkEnemyAgent announcement state. When the recovery grace
 * ends, the recovery cue is handed to UpdateBossRecoveryResumeAttackHandoff, which reuses the same
 * panel for the boss's follow-up attack. The Development* members read the resulting UI state and
 * return false on any clipping, overflow or missing Hangul glyph.
 */
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the party Focus command is projected offscreen and its label fits
        /// inside its rect with a 1-unit tolerance. Every Hangul syllable in the label must also
        /// rasterize, the panel must sit inside safeRoot and overlap no HUD element, and the boss
        /// execution countdown must also pass.
        /// </summary>
        public bool DevelopmentExecutionFocusReady(EnemyAgent boss)
        {
            if (game.PartyCommandKind != NetworkPartyCommandKind.Focus ||
                !DevelopmentProjectPartyCommandOffscreen())
                return false;
            // Forces a layout pass so the relative bounds and preferred sizes read below reflect
            // this frame's text rather than last frame's layout.
            Canvas.ForceUpdateCanvases();
            UnityEngine.UI.Text text = partyCommandIndicator.Label;
            Bounds relativeBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, partyCommandIndicator.Root);
            // Glyphs must be requested into the font texture before HasCharacter can report them,
            // so this call comes before the per-character loop.
            text.font.RequestCharactersInTexture(text.text, text.fontSize, text.fontStyle);
            foreach (char character in text.text)
            {
                // The '가'..'힣' range is the Unicode Hangul syllable block; any syllable the font
                // cannot supply fails the check, while other characters are not tested.
                if (character >= '가' && character <= '힣' && !text.font.HasCharacter(character))
                    return false;
            }
            // Both corners of the relative bounds must lie inside safeRoot's rect, so a panel
            // partly past any edge fails even if its centre is inside.
            return text.text.Contains("집중 공격") &&
                   text.preferredWidth <= text.rectTransform.rect.width + 1f &&
                   text.preferredHeight <= text.rectTransform.rect.height + 1f &&
                   safeRoot.rect.Contains(relativeBounds.min) &&
                   safeRoot.rect.Contains(relativeBounds.max) &&
                   CountHudOverlaps(partyCommandIndicator.Root) == 0 &&
                   DevelopmentExecutionCountdownReady(boss);
        }

        /// <summary>
        /// True only after the run has finished or ended and every combat-world layer is gone: the
        /// overlay root, the party command indicator and any TacticalWorldPing in the scene.
        /// </summary>
        public bool DevelopmentResultWorldHidden
        {
            get
            {
                // A null game or a run still in progress counts as not hidden, so callers polling
                // during combat always get false.
                if (game == null || (!game.IsRunComplete && !game.IsRunOver)) return false;
                // A missing overlay root also returns false, so the check cannot pass before the
                // HUD has been built.
                if (overlayRoot == null || overlayRoot.gameObject.activeInHierarchy) return false;
                if (partyCommandIndicator != null &&
                    partyCommandIndicator.Root.gameObject.activeInHierarchy) return false;

                // Result HUD visibility is not enough: world-space pings
                // must be gone too.
                return FindObjectsByType<TacticalWorldPing>(FindObjectsSortMode.None)
                    .Length == 0;
            }
        }

        /// <summary>
        /// Mirror of the overlay test in DevelopmentResultWorldHidden; a null overlay root reads as
        /// not visible.
        /// </summary>
        public bool DevelopmentCombatWorldVisible =>
            overlayRoot != null && overlayRoot.gameObject.activeInHierarchy;

        /// <summary>
        /// A missing announcement counts as hidden, so this is true before the announcement text
        /// exists.
        /// </summary>
        public bool DevelopmentAnnouncementHidden =>
            announcement == null || !announcement.gameObject.activeInHierarchy;

        /// <summary>
        /// Checks that the boss finisher announcement is showing with combat HUD suppressed, then
        /// renders every victory announcement variant into the live label and requires each to fit
        /// and rasterize.
        /// </summary>
        public bool DevelopmentFinisherKoreanReady()
        {
            // The currently displayed text is validated first, against itself, before any probe
            // text replaces it.
            if (!(BossFinisherTitleActive && BossFinisherCombatHudSuppressed) ||
                !DevelopmentOutcomeAnnouncementReady(announcement.text))
                return false;

            // The live text is saved because the probes overwrite the real announcement; the
            // finally block restores it on every exit, including the early false returns.
            string original = announcement.text;
            try
            {
                // Validate all state combinations for both enemy names.
                string[] enemyNames = { "WARDEN PRISM", "ASCENDANT RELIC" };
                // Two names times four state indices gives eight candidate strings. Index 0 sets
                // only the first flag, 3 only the second, 2 only the third, and 1 leaves all three
                // false.
                foreach (string enemyName in enemyNames)
                for (int stateIndex = 0; stateIndex < 4; stateIndex++)
                {
                    string candidate = CombatHudText.VictoryAnnouncement(
                        stateIndex == 0, stateIndex == 3, stateIndex == 2,
                        "RIFT WARDEN", enemyName, 999999);
                    // The candidate must be assigned before the check, because
                    // DevelopmentOutcomeAnnouncementReady compares announcement.text to the
                    // expected string and measures the live label.
                    announcement.text = candidate;
                    if (!DevelopmentOutcomeAnnouncementReady(candidate))
                        return false;
                }
                return true;
            }
            finally
            {
                announcement.text = original;
            }
        }

        /// <summary>
        /// Validates the final-execution countdown UI against the boss's live timer. It requires an
        /// active execution with time left and a matching announcement and state label. The
        /// boss-action label must not overflow vertically, the weak-point fill must track the
        /// timer, and the encounter HUD must be separated.
        /// </summary>
        public bool DevelopmentExecutionCountdownReady(EnemyAgent boss)
        {
            // A null boss or an expired timer fails immediately, so the CombatHudText calls below
            // never format a zero or negative remaining time.
            if (boss == null || !boss.IsFinalExecutionActive ||
                boss.FinalExecutionRemaining <= 0f)
                return false;
            // The announcement must be exactly the text ExecutionOpportunity produces for the same
            // remaining value, so any drift between the displayed and live timer fails.
            if (!DevelopmentOutcomeAnnouncementReady(
                    CombatHudText.ExecutionOpportunity(boss.FinalExecutionRemaining)) ||
                bossAction.text != CombatHudText.ExecutionState(boss.FinalExecutionRemaining) ||
                bossAction.preferredHeight > bossAction.rectTransform.rect.height + 1f ||
                !(Mathf.Abs(RenderedFillRatio(bossWeakPointFill) -
                    Mathf.Clamp01(boss.FinalExecutionRemaining / 6f)) < 0.005f))
                return false;
            return DevelopmentEncounterHudSeparated(out _);
        }

        /// <summary>
        /// Released means the execution announcement is off and the boss-action label no longer
        /// contains the execution marker text.
        /// </summary>
        public bool DevelopmentExecutionStateReleased =>
            !FinalExecutionAnnouncementActive && !bossAction.text.Contains("처형 기회");

        /// <summary>
        /// Shared gate for outcome and execution announcements: the label must show exactly the
        /// expected text, be active, fit its rect within 1 unit each way, lie fully inside safeRoot
        /// and have every Hangul syllable available in its font.
        /// </summary>
        public bool DevelopmentOutcomeAnnouncementReady(string expected)
        {
            // Size checks use preferred size against the rect size plus 1, so sub-unit rounding in
            // text measurement does not cause false failures.
            if (announcement.text != expected ||
                !announcement.gameObject.activeInHierarchy ||
                announcement.preferredWidth >
                    announcement.rectTransform.rect.width + 1f ||
                announcement.preferredHeight >
                    announcement.rectTransform.rect.height + 1f)
                return false;

            // Bounds are computed relative to safeRoot so they can be tested directly against
            // safeRoot.rect in its own local space.
            Bounds outcomeBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform);
            if (!safeRoot.rect.Contains(outcomeBounds.min) ||
                !safeRoot.rect.Contains(outcomeBounds.max))
                return false;

            // All Korean announcement text must rasterize without missing glyphs.
            announcement.font.RequestCharactersInTexture(
                announcement.text, announcement.fontSize, announcement.fontStyle);
            foreach (char character in announcement.text)
            {
                if (character >= '가' && character <= '힣' &&
                    !announcement.font.HasCharacter(character))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Stress-tests the rune-adapt indicator: with the indicator live, offscreen and collision
        /// free, it tries every pairing of three boss actions with three hazard phrases in the real
        /// label. Any pairing that overflows or lacks a glyph fails the check.
        /// </summary>
        public bool DevelopmentRuneAdaptKoreanFits()
        {
            if (!(BossRuneAdaptOffscreenActive && BossRuneAdaptOffscreenFramed) ||
                !BossRuneAdaptLayoutCollisionFree)
                return false;
            // The real label is used so its actual font, size and rect apply; the original text is
            // restored in finally whether the probe passes or returns early.
            UnityEngine.UI.Text label = bossRuneAdaptIndicator.Label;
            string original = label.text;
            try
            {
                // Probe every adaptive hazard with each action warning so
                // narrow safe edges cannot clip Korean.
                NetworkEnemyAction[] actions = new[]
                {
                    NetworkEnemyAction.BossPulse,
                    NetworkEnemyAction.BossPrismCage,
                    NetworkEnemyAction.BossPrismSweep
                };
                // Nine combinations in total (three actions times three hazards), each built in
                // the same two-line shape UpdateBossRuneAdaptOffscreen writes.
                foreach (NetworkEnemyAction action in actions)
                foreach (string compactHazard in new[]
                         { "NOX 룬 회피", "LUMI+BRAM 동료가 룬 차단", "룬 피격" })
                {
                    label.text = "[오른쪽 아래] " + compactHazard + "\n" +
                                 CombatHudText.AttackWarning(action, false);
                    // Preferred sizes are read right after assigning text so each candidate is
                    // measured on its own.
                    if (label.preferredWidth > label.rectTransform.rect.width + 1f ||
                        label.preferredHeight > label.rectTransform.rect.height + 1f)
                        return false;
                    label.font.RequestCharactersInTexture(label.text, label.fontSize,
                        label.fontStyle);
                    foreach (char character in label.text)
                    {
                        if (character >= '가' && character <= '힣' &&
                            !label.font.HasCharacter(character)) return false;
                    }
                }
                return true;
            }
            finally
            {
                label.text = original;
            }
        }

        /// <summary>
        /// Checks the announcement and the recovery-resume label as they currently stand. Each one
        /// that exists and is active must fit its rect and render every Hangul syllable, and the
        /// encounter HUD must then also be separated.
        /// </summary>
        public bool DevelopmentRecoveryKoreanFits()
        {
            // The null-conditional means a not-yet-created recovery indicator contributes a null
            // entry, which the loop skips instead of dereferencing.
            foreach (UnityEngine.UI.Text label in new[]
                { announcement, bossRecoveryResumeIndicator?.Label })
            {
                // Skipping inactive labels means a hidden panel never fails the check, so with
                // both hidden only the HUD separation test decides.
                if (label == null || !label.gameObject.activeInHierarchy) continue;
                if (label.preferredWidth > label.rectTransform.rect.width + 1f ||
                    label.preferredHeight > label.rectTransform.rect.height + 1f)
                    return false;
                label.font.RequestCharactersInTexture(label.text, label.fontSize, label.fontStyle);
                foreach (char character in label.text)
                {
                    if (character >= '가' && character <= '힣' &&
                        !label.font.HasCharacter(character)) return false;
                }
            }
            return DevelopmentEncounterHudSeparated(out _);
        }

        /// <summary>
        /// Rebuilds the offscreen threat panels every call. It gathers telegraphing enemies outside
        /// the combat viewport, except a boss threat the recovery handoff already covers. It sorts
        /// them and shows the top three at screen edges, then hides and forgets every pooled panel
        /// beyond that count.
        /// </summary>
        private void UpdateOffscreenThreats()
        {
            // Falls back to any camera when none is tagged main; with no camera the candidate list
            // stays empty, so visible is 0 and the loop that uses camera never runs.
            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            // The shared list and the visible counter are reset first, so entries and counts from
            // the previous frame never carry over.
            offscreenThreats.Clear();
            OffscreenThreatIndicatorsVisible = 0;
            if (camera != null)
            {
                foreach (EnemyAgent enemy in game.Enemies)
                {
                    if (enemy == null || !enemy.IsTelegraphingAttack ||
                        IsBossRecoveryResumeHandoffThreat(enemy)) continue;
                    // The test point is one unit above the enemy's pivot, and the same offset is
                    // reused when computing the panel direction below.
                    Vector3 viewport = camera.WorldToViewportPoint(enemy.transform.position + Vector3.up);
                    if (IsInsideCombatViewport(viewport)) continue;
                    offscreenThreats.Add(enemy);
                }
            }
            // Orders by AttackWarningPriority descending, then by telegraph progress descending,
            // so the most urgent and nearest-to-firing threats take the three slots.
            offscreenThreats.Sort((left, right) => {
                int byPriority = right.AttackWarningPriority.CompareTo(
                    left.AttackWarningPriority);
                return byPriority != 0 ? byPriority : right.AttackTelegraphProgress.CompareTo(
                    left.AttackTelegraphProgress);
            });
            // At most three panels are shown; if five threats qualify, only the first three after
            // sorting get indicators.
            int visible = Mathf.Min(3, offscreenThreats.Count);
            OffscreenThreatIndicatorsVisible = visible;
            for (int index = 0; index < visible; index++)
            {
                EnemyAgent enemy = offscreenThreats[index];
                DangerIndicator indicator = GetDangerIndicator(index);
                // Captured before the panel is activated this frame, so it tells whether the panel
                // was already showing and may follow its remembered placement.
                bool wasVisible = indicator.Root.gameObject.activeSelf;
                Vector3 viewport = camera.WorldToViewportPoint(
                    enemy.transform.position + Vector3.up);
                // Direction is measured from the viewport centre at 0.5,0.5.
                Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
                // A negative z means the point is behind the camera, where the viewport projection
                // is mirrored, so the vector is flipped to point the right way.
                if (viewport.z < 0f) direction = -direction;
                // A near-zero vector cannot be normalized meaningfully, so it defaults to pointing
                // down.
                if (direction.sqrMagnitude < 0.001f) direction = Vector2.down;
                direction.Normalize();
                string attackName = CombatHudText.AttackName(
                    enemy.CurrentWarningAction, enemy.SpecialistPhaseTwo);
                // An empty attack name selects the shorter layout that shows only the attack shape
                // code instead of the name and counter lines.
                bool attackIdentified = attackName.Length > 0;
                // The wide compact layout applies only off mobile and when the encounter canvas is
                // scaled below 0.75.
                bool wideCompactHud = !Application.isMobilePlatform && EncounterCanvasScale < 0.75f;
                if (indicator.Label is LocalizedUiText localizedLabel)
                    localizedLabel.SeparateBracketedHeaderWhenWide =
                        attackIdentified && !Application.isMobilePlatform;
                // Width 360 or 248; height 150 or 78 with a named attack, else 100 or 58. This is
                // only a baseline, which OffscreenThreatPanelHeight may raise.
                indicator.Root.sizeDelta = new Vector2(wideCompactHud ? 360f : 248f,
                    attackIdentified ? (wideCompactHud ? 150f : 78f) :
                        (wideCompactHud ? 100f : 58f));
                // In the wide layout the font grows as the canvas shrinks: scale 0.7 gives
                // ceil(20) = 20, scale 0.5 gives 28, and results stay within 15..28.
                indicator.Label.fontSize = wideCompactHud
                    ? Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale), 15, 28)
                    : 15;
                indicator.Label.lineSpacing = attackIdentified ? 1.05f : 0.88f;
                // Distance is measured to the player in world units and printed with no decimals
                // next to the telegraph percentage.
                float distance = Vector3.Distance(game.Player.transform.position,
                    enemy.transform.position);
                indicator.Label.text = attackIdentified ?
                    $"[{ScreenDirectionKorean(direction)}] {attackName}\n" +
                    $"{CombatHudText.AttackCounter(enemy.CurrentWarningAction, enemy.SpecialistPhaseTwo)}\n" +
                    $"{distance:0}m · 예고 {enemy.AttackTelegraphProgress * 100f:0}%" :
                    $"[{ScreenDirectionKorean(direction)}]  {enemy.AttackShapeCode}\n" +
                    $"{distance:0}m · 예고 {enemy.AttackTelegraphProgress * 100f:0}%";
                // The label text must be assigned before this call because the height uses the
                // label's preferred height for the new text.
                indicator.Root.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical,
                    OffscreenThreatPanelHeight(indicator.Root.sizeDelta.y,
                        indicator.Label.preferredHeight,
                        Application.isMobilePlatform));
                // Starts from the edge point for this direction; indicators then fan out along the
                // tangent so stacked warnings do not overlap.
                Vector2 anchored = ProjectToSafeEdge(direction);
                Vector2 tangent = new Vector2(-direction.y, direction.x);
                // Alternating offsets along the tangent: index 0 stays put, index 1 moves +58 and
                // index 2 moves -58.
                float tangentOffset = index == 0 ? 0f : index % 2 == 1
                    ? (index + 1) / 2f * 58f : -index / 2f * 58f;
                anchored += tangent * tangentOffset;
                Vector2 halfSafe = safeRoot.rect.size * 0.5f;
                // Keep the panel inside the safe area.
                anchored.x = Mathf.Clamp(anchored.x,
                    -halfSafe.x + indicator.Root.sizeDelta.x * 0.5f + 8f,
                    halfSafe.x - indicator.Root.sizeDelta.x * 0.5f - 8f);
                // The vertical margins are asymmetric, 18 at the bottom and 34 at the top, while
                // each side keeps 8 horizontally.
                anchored.y = Mathf.Clamp(anchored.y,
                    -halfSafe.y + indicator.Root.sizeDelta.y * 0.5f + 18f,
                    halfSafe.y - indicator.Root.sizeDelta.y * 0.5f - 34f);
                indicator.Root.gameObject.SetActive(true);
                // Accent colour bands: priority 5 and above, 3 to 4, and everything lower each get
                // their own colour.
                indicator.Accent.color = enemy.AttackWarningPriority >= 5
                    ? new Color(1f, 0.25f, 0.42f)
                    : enemy.AttackWarningPriority >= 3 ? new Color(1f, 0.56f, 0.18f)
                        : new Color(1f, 0.82f, 0.32f);
                // Pulse amplitude follows the motion setting; any level other than Full or Reduced
                // gives 0, so the panel holds a steady scale.
                float amplitude = AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Full
                    ? 0.045f : AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Reduced
                    ? 0.015f : 0f;
                // Uses unscaled time so the pulse keeps running when timeScale changes. The
                // amplitude is weighted by telegraph progress: at Full with progress 0 the scale
                // swings by about ±0.02, and at progress 1 by ±0.045.
                float pulse = 1f + Mathf.Sin(Time.unscaledTime * 9f) * amplitude *
                    Mathf.Lerp(0.45f, 1f, enemy.AttackTelegraphProgress);
                indicator.Root.localScale = Vector3.one * pulse;
                // Bundles everything that affects the panel's layout into a key;
                // TryFollowPlacement is handed this key to decide whether a remembered placement
                // can be reused.
                WarningPlacementKey warningIdentity = new WarningPlacementKey {
                    Source = enemy, Action = enemy.CurrentWarningAction,
                    PhaseTwo = enemy.SpecialistPhaseTwo,
                    Priority = enemy.AttackWarningPriority,
                    Language = GameLocalization.Current, Size = indicator.Root.sizeDelta,
                    SafeRect = safeRoot.rect, Scale = EncounterCanvasScale,
                    Sector = ScreenDirectionKorean(direction)};
                Vector2 followedAnchor = Vector2.zero;
                // Following is only attempted in the wide compact layout and only for a panel
                // already visible last frame, so a newly shown panel always gets a fresh
                // placement.
                bool followRequested = wideCompactHud && wasVisible &&
                    indicator.TryFollowPlacement(warningIdentity, Time.frameCount, anchored,
                        out followedAnchor);
                // The warningStablePlacementOff flag vetoes following even when a stored placement
                // matched.
                followRequested &= !warningStablePlacementOff;
                indicator.DevelopmentFollowRequested = followRequested;
                // When following, the remembered anchor is handed to PlaceEdgeGuidance; otherwise
                // null lets it place from the computed anchor alone.
                indicator.Root.anchoredPosition = PlaceEdgeGuidance(
                    indicator.Root, anchored, direction,
                    out bool pointerCentered, 0f,
                    followRequested ? followedAnchor : (Vector2?)null);
                // A placement is remembered only when the wide layout is active and
                // PlaceEdgeGuidance reports the pointer centred; in any other case the stored
                // placement is dropped.
                if (wideCompactHud && pointerCentered)
                    indicator.RememberPlacement(warningIdentity, Time.frameCount,
                        anchored, indicator.Root.anchoredPosition);
                else indicator.ForgetPlacement();
            }
            // Panels beyond the visible count are hidden and their placement memory cleared, so a
            // later reuse of the slot starts fresh.
            for (int index = visible; index < dangerIndicators.Count; index++)
            {
                dangerIndicators[index].Root.gameObject.SetActive(false);
                dangerIndicators[index].ForgetPlacement();
            }
        }

        /// <summary>
        /// Desktop height is the larger of the baseline and the ceiled preferred height plus 16;
        /// for example, baseline 78 with preferred 90.3 gives 107.
        /// </summary>
        private static float OffscreenThreatPanelHeight(float baseline, float preferred,
            bool mobile)
        {
            // Mobile keeps its fixed panel height; desktop grows to fit the
            // complete label.
            return mobile ? baseline : Mathf.Max(baseline, Mathf.Ceil(preferred) + 16f);
        }

        /// <summary>
        /// Shows one edge indicator for the latest boss rune-adapt announcement while its world
        /// position is outside the combat viewport. Offscreen feedback plays once for each
        /// announcement sequence, and again after the point re-enters the viewport and leaves it.
        /// </summary>
        private void UpdateBossRuneAdaptOffscreen()
        {
            // The indicator is created lazily on first use, so it exists before any early return
            // below.
            if (bossRuneAdaptIndicator == null) bossRuneAdaptIndicator = CreateBossRuneAdaptIndicator();
            int sequence = NetworkEnemyAgent.BossRuneAdaptAnnouncementSequence;
            // A sequence of 0 or less means no announcement; the panel hides and the offscreen
            // flag resets, so the next announcement counts as new.
            if (sequence <= 0)
            {
                bossRuneAdaptIndicator.Root.gameObject.SetActive(false);
                bossRuneAdaptWasOffscreen = false;
                return;
            }
            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            // With no camera the panel hides but the offscreen flag is left unchanged.
            if (camera == null)
            {
                bossRuneAdaptIndicator.Root.gameObject.SetActive(false);
                return;
            }
            Vector3 world = NetworkEnemyAgent.BossRuneAdaptAnnouncementPosition;
            Vector3 viewport = camera.WorldToViewportPoint(world);
            // Once the point is visible the flag resets, so leaving the viewport again replays the
            // offscreen feedback even for the same sequence.
            if (IsInsideCombatViewport(viewport))
            {
                bossRuneAdaptIndicator.Root.gameObject.SetActive(false);
                bossRuneAdaptWasOffscreen = false;
                return;
            }
            Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
            if (viewport.z < 0f) direction = -direction;
            if (direction.sqrMagnitude < 0.001f) direction = Vector2.down;
            direction.Normalize();
            Vector2 edge = ProjectToSafeEdge(direction);
            // Shifts the panel 76 units along the tangent; the recovery indicator subtracts the
            // same shift, which puts the two on opposite sides of the edge point.
            Vector2 tangent = new Vector2(-direction.y, direction.x) * 76f;
            edge += tangent;
            Vector2 halfSafe = safeRoot.rect.size * 0.5f;
            // Keeps 170 units from each side horizontally; vertical margins are larger on mobile,
            // 310 at the bottom and 280 at the top, versus 96 and 136 elsewhere.
            edge.x = Mathf.Clamp(edge.x, -halfSafe.x + 170f, halfSafe.x - 170f);
            edge.y = Mathf.Clamp(edge.y,
                -halfSafe.y + (Application.isMobilePlatform ? 310f : 96f),
                halfSafe.y - (Application.isMobilePlatform ? 280f : 136f));
            bossRuneAdaptIndicator.Root.gameObject.SetActive(true);
            bossRuneAdaptIndicator.Accent.color =
                NetworkEnemyAgent.BossRuneAdaptColor(NetworkEnemyAgent.BossRuneAdaptAnnouncementAction);
            NetworkEnemyAction adaptAction = NetworkEnemyAgent.BossRuneAdaptAnnouncementAction;
            string adaptation = NetworkEnemyAgent.BossRuneAdaptSummary;
            // Only the text before the last arrow is shown; a summary without an arrow is shown
            // whole.
            int arrow = adaptation.LastIndexOf('→');
            if (arrow >= 0) adaptation = adaptation.Substring(0, arrow).Trim();
            bossRuneAdaptIndicator.Label.text = "[" + ScreenDirectionKorean(direction) + "] " +
                adaptation + "\n" + CombatHudText.AttackWarning(adaptAction, false);
            float amplitude = AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Full
                ? 0.05f : AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Reduced
                ? 0.015f : 0f;
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * 8f) * amplitude;
            bossRuneAdaptIndicator.Root.localScale = Vector3.one * pulse;
            bossRuneAdaptIndicator.Root.anchoredPosition = PlaceEdgeGuidance(
                bossRuneAdaptIndicator.Root, edge, direction,
                out bool adaptLayout);
            BossRuneAdaptLayoutCollisionFree = adaptLayout;
            // The feedback and presentation count fire when the panel has just become offscreen or
            // the sequence has changed, not on every frame it stays shown.
            if (bossRuneAdaptWasOffscreen == false ||
                lastOffscreenBossRuneAdaptSequence != sequence)
            {
                bossRuneAdaptWasOffscreen = true;
                lastOffscreenBossRuneAdaptSequence = sequence;
                BossRuneAdaptOffscreenPresentations++;
                CombatFeedback.PlayBossRuneAdaptOffscreen(
                    NetworkEnemyAgent.BossRuneAdaptAnnouncementAction, world, sequence);
            }
        }

        /// <summary>
        /// Shows the recovery-resume countdown cue at the screen edge while the boss's recovery
        /// grace runs and its announcement point is off screen. It also records the follow-up
        /// action, position and panel anchor that UpdateBossRecoveryResumeAttackHandoff needs once
        /// the grace ends.
        /// </summary>
        private void UpdateBossRecoveryResumeOffscreen()
        {
            // Sweep guidance is cleared each frame so it is only non-empty when the handoff path
            // sets it during a confirmed sweep warning.
            BossRecoveryResumeSweepGuidance = string.Empty;
            if (bossRecoveryResumeIndicator == null)
                bossRecoveryResumeIndicator = CreateBossRecoveryResumeIndicator();
            int sequence = NetworkEnemyAgent.BossRecoveryResumeAnnouncementSequence;
            float remaining = NetworkEnemyAgent.BossRecoveryResumeGraceRemaining;
            // With no announcement or no grace left, control passes to the handoff step, which
            // either carries the cue into the attack warning or hides it.
            if (sequence <= 0 || remaining <= 0f)
            {
                UpdateBossRecoveryResumeAttackHandoff();
                return;
            }

            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (camera == null)
            {
                bossRecoveryResumeIndicator.Root.gameObject.SetActive(false);
                return;
            }

            Vector3 world = NetworkEnemyAgent.BossRecoveryPacingAnnouncementPosition;
            Vector3 viewport = camera.WorldToViewportPoint(world);
            // Inside the viewport the cue hides and the offscreen flag resets, which the handoff
            // step then treats as having nothing to hand off.
            if (IsInsideCombatViewport(viewport))
            {
                bossRecoveryResumeIndicator.Root.gameObject.SetActive(false);
                bossRecoveryResumeWasOffscreen = false;
                return;
            }

            Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
            if (viewport.z < 0f) direction = -direction;
            if (direction.sqrMagnitude < 0.001f) direction = Vector2.down;
            direction.Normalize();
            // Same edge projection as the rune-adapt panel, with the tangent subtracted instead of
            // added and a 168 horizontal margin instead of 170.
            Vector2 edge = ProjectToSafeEdge(direction);
            Vector2 tangent = new Vector2(-direction.y, direction.x) * 76f;
            edge -= tangent;
            Vector2 halfSafe = safeRoot.rect.size * 0.5f;
            edge.x = Mathf.Clamp(edge.x, -halfSafe.x + 168f, halfSafe.x - 168f);
            edge.y = Mathf.Clamp(edge.y,
                -halfSafe.y + (Application.isMobilePlatform ? 310f : 96f),
                halfSafe.y - (Application.isMobilePlatform ? 280f : 136f));

            bossRecoveryResumeIndicator.Root.gameObject.SetActive(true);
            bossRecoveryResumeIndicator.Accent.color = new Color(0.42f, 1f, 0.86f);
            bossRecoveryResumeIndicator.Label.text =
                $"[{ScreenDirectionKorean(direction)}] 보스 공격 재개\n" +
                $"공격까지 {remaining:0.0}초 · 대열 정비";

            float pulse = 1f + Mathf.Sin(Time.unscaledTime * 10f) *
                (AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Full
                    ? 0.04f : AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Reduced
                    ? 0.012f : 0f);
            bossRecoveryResumeIndicator.Root.localScale = Vector3.one * pulse;
            bossRecoveryResumeIndicator.Root.anchoredPosition = PlaceEdgeGuidance(
                bossRecoveryResumeIndicator.Root, edge, direction,
                out bool recoveryLayout);
            BossRecoveryResumeLayoutCollisionFree = recoveryLayout;

            NetworkEnemyAction candidateAction =
                NetworkEnemyAgent.BossRecoveryResumeFollowUpAction;
            // Only the prism cage and prism sweep actions become handoff targets; any other
            // follow-up leaves the previously stored action in place.
            if (candidateAction == NetworkEnemyAction.BossPrismCage ||
                candidateAction == NetworkEnemyAction.BossPrismSweep)
                bossRecoveryResumeHandoffAction = candidateAction;
            bossRecoveryResumeHandoffPosition = world;
            // The final anchored position is stored so the handoff panel can start exactly where
            // this cue was drawn.
            bossRecoveryResumeHandoffEdge = bossRecoveryResumeIndicator.Root.anchoredPosition;
            // Keep the handoff open briefly past the grace so a late network
            // follow-up can still take over this cue.
            bossRecoveryResumeHandoffUntil =
                Time.realtimeSinceStartup + remaining + BossRecoveryHandoffNetworkWait;
            // While the grace is still running, the handoff is reported as inactive.
            BossRecoveryResumeHandoffActive = false;
            // A new offscreen appearance or sequence clears the started flag, so the handoff step
            // treats the next attack warning as a fresh handoff.
            if (!bossRecoveryResumeWasOffscreen ||
                lastOffscreenBossRecoveryResumeSequence != sequence)
            {
                bossRecoveryResumeWasOffscreen = true;
                bossRecoveryResumeHandoffStarted = false;
                lastOffscreenBossRecoveryResumeSequence = sequence;
                BossRecoveryResumeOffscreenPresentations++;
            }
        }

        /// <summary>
        /// After the recovery grace, keeps the same indicator showing the boss's cage or sweep
        /// follow-up. The panel reads "attack imminent" until the boss's warning matches, then
        /// shows the attack with guidance and progress. It closes when the window expires, the boss
        /// comes on screen, or a started warning stops.
        /// </summary>
        private void UpdateBossRecoveryResumeAttackHandoff()
        {
            BossRecoveryResumeHandoffActive = false;
            BossRecoveryResumeSweepGuidance = string.Empty;
            bool candidateAction = bossRecoveryResumeHandoffAction ==
                NetworkEnemyAction.BossPrismCage ||
                bossRecoveryResumeHandoffAction == NetworkEnemyAction.BossPrismSweep;
            bool handoffExpired = Time.realtimeSinceStartup > bossRecoveryResumeHandoffUntil;
            // The handoff runs only if the cue was shown offscreen, a cage or sweep was recorded,
            // and the wait window has not passed.
            if (!bossRecoveryResumeWasOffscreen || !candidateAction || handoffExpired)
            {
                // Counted as a timeout only when the window expired before any confirmed warning
                // started the handoff.
                if (bossRecoveryResumeWasOffscreen && !bossRecoveryResumeHandoffStarted &&
                    candidateAction && handoffExpired)
                    BossRecoveryResumeHandoffTimeouts++;
                bossRecoveryResumeIndicator.Root.gameObject.SetActive(false);
                bossRecoveryResumeWasOffscreen = false;
                bossRecoveryResumeHandoffAction = NetworkEnemyAction.None;
                return;
            }

            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (camera == null) { bossRecoveryResumeIndicator.Root.gameObject.SetActive(false); return; }
            EnemyAgent boss = null;
            // Uses the first live boss in the enemy list; with none, the last recorded
            // announcement position stands in for direction.
            foreach (EnemyAgent candidate in game.Enemies)
                if (candidate != null && candidate.IsBoss) { boss = candidate; break; }
            Vector3 world = boss != null ? boss.transform.position + Vector3.up :
                bossRecoveryResumeHandoffPosition;
            Vector3 viewport = camera.WorldToViewportPoint(world);
            if (IsInsideCombatViewport(viewport))
            {
                bossRecoveryResumeIndicator.Root.gameObject.SetActive(false);
                bossRecoveryResumeWasOffscreen = false;
                return;
            }
            Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
            if (viewport.z < 0f) direction = -direction;
            if (direction.sqrMagnitude < 0.001f) direction = Vector2.down;
            direction.Normalize();
            // Confirmed means the boss is telegraphing exactly the recorded follow-up action; a
            // different attack does not count.
            bool warningConfirmed = boss != null && boss.IsTelegraphingAttack &&
                boss.CurrentWarningAction == bossRecoveryResumeHandoffAction;
            // Once a handoff has started, losing the matching warning ends it instead of falling
            // back to the pre-warning text.
            if (bossRecoveryResumeHandoffStarted && !warningConfirmed)
            {
                bossRecoveryResumeIndicator.Root.gameObject.SetActive(false);
                bossRecoveryResumeWasOffscreen = false;
                bossRecoveryResumeHandoffAction = NetworkEnemyAction.None;
                return;
            }
            bossRecoveryResumeIndicator.Root.gameObject.SetActive(true);
            // Switch to the attack colour only once the boss's warning is visible.
            bossRecoveryResumeIndicator.Accent.color = warningConfirmed
                ? NetworkEnemyAgent.BossRuneAdaptColor(bossRecoveryResumeHandoffAction)
                : new Color(0.42f, 1f, 0.86f);
            // Default guidance is used for the cage; only the sweep path below replaces it.
            string action = CombatHudText.AttackName(bossRecoveryResumeHandoffAction, false);
            string recommendation = "중앙 유지";
            if (bossRecoveryResumeHandoffAction == NetworkEnemyAction.BossPrismSweep)
            {
                // Once the sweep warning is visible, guide toward its safe
                // position; before that, only suggest moving to safety.
                if (warningConfirmed && game.Player != null)
                {
                    string leadTiming;
                    Vector3 safe;
                    // The existing world marker's own solver is used when it belongs to this boss,
                    // so the HUD text and marker agree on the destination; otherwise a fresh
                    // nearest-point solve is used.
                    if (bossPrismSweepWorldMarkerSource == boss &&
                        bossPrismSweepWorldMarker != null)
                        safe = bossPrismSweepWorldMarker.ResolveSafePosition(
                            boss.CurrentPrismCenter, boss.CurrentPrismDirection,
                            game.Player.transform.position, out leadTiming);
                    else
                        safe = EnemyAgent.NearestPrismSweepSafePosition(
                            boss.CurrentPrismCenter, boss.CurrentPrismDirection,
                            game.Player.transform.position, out leadTiming);
                    // A destination outside the playable arena falls back to the generic sweep
                    // counter text instead of a movement instruction.
                    BossRecoveryResumeSweepGuidance = BossPrismSweepSafeMarker.IsInsidePlayableArena(safe)
                        ? CombatHudText.SweepMove(leadTiming)
                        : CombatHudText.AttackCounter(NetworkEnemyAction.BossPrismSweep, false);
                    recommendation = BossRecoveryResumeSweepGuidance;
                }
                else recommendation = "안전한 구역으로 이동";
            }
            bossRecoveryResumeIndicator.Label.text = warningConfirmed
                ? $"[{ScreenDirectionKorean(direction)}] {action}\n{recommendation} · " +
                  $"{boss.AttackTelegraphProgress * 100f:0}%"
                : $"[{ScreenDirectionKorean(direction)}] 공격 임박\n" +
                  $"{action} · 대비하세요";
            // Start from the previous cue position so the switch does not jump.
            Vector2 desiredAnchor = bossRecoveryResumeHandoffEdge;
            // PlaceEdgeGuidance may move the panel off the desired anchor to avoid collisions, so
            // the distance moved is recorded below.
            bossRecoveryResumeIndicator.Root.anchoredPosition = PlaceEdgeGuidance(
                bossRecoveryResumeIndicator.Root, desiredAnchor, direction,
                out bool handoffLayout);
            BossRecoveryResumeLayoutCollisionFree = handoffLayout;
            BossRecoveryResumeHandoffPositionDelta = Vector2.Distance(
                desiredAnchor, bossRecoveryResumeIndicator.Root.anchoredPosition);
            // The placed position becomes next frame's starting anchor, so the panel stays put
            // from frame to frame.
            bossRecoveryResumeHandoffEdge = bossRecoveryResumeIndicator.Root.anchoredPosition;
            float hazardPulseAmplitude = AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Full
                ? 0.05f : AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Reduced
                ? 0.015f : 0f;
            float hazardPulse = 1f + Mathf.Sin(Time.unscaledTime * 9f) * hazardPulseAmplitude;
            bossRecoveryResumeIndicator.Root.localScale = Vector3.one * hazardPulse;
            // Before confirmation the window set by UpdateBossRecoveryResumeOffscreen still
            // applies and can expire.
            if (!warningConfirmed) return;
            // Hold the handoff through the confirmed attack's windup.
            BossRecoveryResumeHandoffActive = true;
            // The deadline is pushed to the current time plus the action's windup, never less than
            // 0.2 seconds, so the cue outlives the telegraph.
            bossRecoveryResumeHandoffUntil = Time.realtimeSinceStartup +
                Mathf.Max(0.2f, EnemyAttackTiming.Windup(bossRecoveryResumeHandoffAction, true));
            // The presentation count rises once for each offscreen sequence, not on every frame of
            // the confirmed warning.
            if (!bossRecoveryResumeHandoffStarted ||
                lastBossRecoveryResumeHandoffSequence != lastOffscreenBossRecoveryResumeSequence)
            {
                BossRecoveryResumeHandoffPresentations++;
                lastBossRecoveryResumeHandoffSequence = lastOffscreenBossRecoveryResumeSequence;
            }
            bossRecoveryResumeHandoffStarted = true;
        }
    }
}
