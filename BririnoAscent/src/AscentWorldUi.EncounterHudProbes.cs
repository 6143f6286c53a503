/*
 * Runs development-time probes over the world HUD that read back rendered Canvas state and report
 * whether bars, captions, notices and encounter panels render correctly, fit their rectangles and
 * stay apart. Most checks share one pattern. TryHudRect, always called with 8f, turns a
 * RectTransform into a comparable Rect. CalculateRelativeRectTransformBounds against safeRoot then
 * tests whether an element lies inside safeRoot.rect. Probes that change the HUD (fill fractions,
 * caption text and placement, a temporary reservation node) record the prior state, restore it in
 * finally blocks and force a Canvas update so later reads see the restored layout. The
 * announcement properties all inspect one shared announcement Text and classify it by its leading
 * characters.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent {
    public sealed partial class AscentWorldUi : MonoBehaviour {
        /// <summary>
        /// Returns false when the occlusion panel yields no HUD rect, so a missing panel never
        /// counts as an overlap.
        /// </summary>
        public bool OverlapsLocalHeroOcclusionLocator(Rect candidate) {
            return TryHudRect(localHeroOcclusionPanel, out Rect panel, 8f) && candidate.Overlaps(panel);
        }
        /// <summary>
        /// Stored as the combat status footprint. The separation and party checks below use it, and
        /// each handles an unusable rect in its own way: DevelopmentEncounterHudSeparated fails,
        /// while DevelopmentPartyAvoidsEncounter treats it as no conflict.
        /// </summary>
        public void RegisterCombatStatusHud(RectTransform hud) { combatStatusHud = hud; }
        /// <summary>
        /// Besides being remembered, the same rect is passed on to the edge-guidance registration,
        /// so one call feeds both.
        /// </summary>
        public void RegisterFullCombatGuideHud(RectTransform hud) {
            fullCombatGuideHud = hud;
            RegisterEdgeGuidanceHud(hud);
        }
        /// <summary>
        /// Forces a Canvas rebuild first so the mesh reflects the current fillAmount. It then
        /// compares the rendered width ratio with the clamped progress within 0.005. Example:
        /// progress 1.3 clamps to 1, and a rendered 0.997 passes. A missing mesh gives -1, which
        /// always fails.
        /// </summary>
        public bool DevelopmentObjectiveProgressMeshMatches(out float rendered) {
            Canvas.ForceUpdateCanvases();
            rendered = RenderedFillRatio(objectiveFill);
            return Mathf.Abs(rendered - Mathf.Clamp01(game.ObjectiveProgress)) < 0.005f;
        }
        /// <summary>
        /// Infers the drawn fraction from the horizontal extent of the generated mesh divided by
        /// the rect width, with the width floored at 1 to avoid dividing by zero. Example: a
        /// 200-wide bar whose mesh spans 50 reads 0.25. Returns -1 for no mesh and 0 for a mesh
        /// with no vertices. Only horizontal extent is measured.
        /// </summary>
        private static float RenderedFillRatio(Image fill) {
            Mesh mesh = fill.canvasRenderer.GetMesh();
            if (mesh == null) return -1f;
            return mesh.vertexCount == 0 ? 0f : mesh.bounds.size.x / Mathf.Max(1f, fill.rectTransform.rect.width);
        }
        /// <summary>Sets synthetic fill fractions on the world HUD images, checks
        /// each rendered Canvas mesh, then restores the original fills.</summary>
        public bool DevelopmentProbeWorldFillGeometry() {
            // Only the first enemy bar is probed. Prior activeSelf values are recorded so the boss
            // panel and that bar can be forced visible for mesh generation and later put back
            // exactly.
            WorldBar enemy = GetEnemyBar(0);
            bool bossVisible = bossPanel.gameObject.activeSelf;
            bool enemyVisible = enemy.Root.gameObject.activeSelf;
            bool ok = true;
            int cases = 0;
            bossPanel.gameObject.SetActive(true);
            enemy.Root.gameObject.SetActive(true);
            try {
                // Six images, each tested at four fractions, give 24 cases when nothing throws.
                foreach (Image fill in new[] { objectiveFill, bossFill,
                    bossChip, bossWeakPointFill, enemy.Fill, enemy.Chip }) {
                    // Each image's prior fill is captured before its own inner try, so that fill
                    // is restored even if a later fraction throws.
                    float prior = fill.fillAmount;
                    try {
                        foreach (float expected in new[] { 0f, .25f, .5f, 1f }) {
                            fill.fillAmount = expected;
                            // SetVerticesDirty marks the mesh for rebuild and ForceUpdateCanvases
                            // performs the rebuild now, so RenderedFillRatio reads geometry for
                            // this fraction rather than the previous one.
                            fill.SetVerticesDirty();
                            Canvas.ForceUpdateCanvases();
                            float rendered = RenderedFillRatio(fill);
                            // Uses the same 0.005 tolerance as the progress check. Expected 0.25
                            // with a rendered 0.248 passes; 0.24 fails.
                            bool passed = Mathf.Abs(rendered - expected) < 0.005f;
                            // Failures accumulate instead of returning early, so every case is
                            // still run and logged.
                            ok &= passed;
                            cases++;
                            Debug.Log($"[WorldFillGeometry] image={fill.name} expected={expected:F2} " +
                                $"rendered={rendered:F3} passed={passed} syntheticFractions=True");
                        }
                    } finally {
                        fill.fillAmount = prior;
                        fill.SetVerticesDirty();
                    }
                }
            } finally {
                // Visibility is restored once after all images, followed by a final rebuild so the
                // restored fills are what is drawn.
                bossPanel.gameObject.SetActive(bossVisible);
                enemy.Root.gameObject.SetActive(enemyVisible);
                Canvas.ForceUpdateCanvases();
            }
            Debug.Log($"[WorldFillGeometrySummary] cases={cases} passed={ok} syntheticFractions=True");
            return ok;
        }
        public bool DevelopmentTargetLabelVisible {
            get {
                // activeInHierarchy means a hidden parent also makes the label count as not
                // visible.
                return targetLabel != null && targetLabel.gameObject.activeInHierarchy;
            }
        }
        public bool DevelopmentTargetPresentationVisible {
            // The target counts as presented if either the floating label or the target enemy
            // bar's contrast treatment is ready.
            get { return DevelopmentTargetLabelVisible || TargetEnemyBarContrastReady; }
        }
        public bool DevelopmentTargetCaptionState(out bool compact) {
            // Counts the target captions currently shown and checks their copy. Each visible
            // per-bar caption must show one of two strings chosen by the lock state and must fit
            // its height. compact reports per-bar captions shown while the floating label is
            // hidden.
            int visible = 0;
            bool any = false;
            bool copy = true;
            foreach (WorldBar enemyBar in enemyBars) {
                // Bars whose root is hidden or whose caption is inactive contribute nothing.
                if (!enemyBar.Root.gameObject.activeInHierarchy
                    || !enemyBar.TargetLabel.gameObject.activeSelf) continue;
                any = true;
                visible++;
                // The expected per-bar copy depends on whether the player's attack target is
                // locked.
                copy &= enemyBar.TargetLabel.text == (game.Player.IsAttackTargetLocked
                    ? "공격 표적" : "표적");
                // preferredHeight may exceed the label height by at most 0.5 before the copy
                // counts as clipped.
                copy &= enemyBar.TargetLabel.preferredHeight
                    <= enemyBar.TargetLabel.rectTransform.rect.height + 0.5f;
            }
            compact = any && !DevelopmentTargetLabelVisible;
            EnemyAgent target = game.Player.PresentationTarget;
            // With no presentation target, the state is correct only when no caption of either
            // kind is shown.
            if (target == null) return !any && !DevelopmentTargetLabelVisible;
            // The distinction prefix is chosen in priority order: out of range, rift mark, boss
            // with exposed weak point, boss, room specialist, elite. Ordinary enemies get null,
            // meaning no prefix is required. Example: a rift-marked boss with its weak point
            // exposed takes the rift-mark prefix, because that case is tested earlier.
            string distinction = game.Player.IsLockedTargetOutsideRange ? "사거리 밖"
                : target.IsRiftMarked ? "균열 표식"
                : target.IsBoss && target.IsWeakPointExposed ? "약점 노출"
                : target.IsBoss ? "보스 표적" : target.IsRoomSpecialist ? "중간 보스"
                : target.IsElite ? "정예" : null;
            // The floating label adds to the count only when it shows one of the plain captions. A
            // plain floating caption plus one bar caption therefore makes 2 and fails the
            // at-most-one rule.
            if (DevelopmentTargetLabelVisible && (targetLabel.text == "표적"
                || targetLabel.text == "공격 표적")) visible++;
            // && binds tighter than ||. Each target needs either no distinction, or a visible
            // floating label whose text starts with that distinction.
            return copy && visible <= 1 && DevelopmentTargetPresentationVisible
                && (distinction == null || DevelopmentTargetLabelVisible
                && targetLabel.text.StartsWith(distinction));
        }
        /// <summary>The floating target caption and every retained combat-HUD rectangle
        /// share the safe-frame coordinate space; only the caption and avoidance
        /// geometry are checked here.</summary>
        public bool DevelopmentTargetLabelReadable(out int overlaps, out bool textFits) {
            // Computes overlaps and text fit for the floating target caption and also requires a
            // matching backdrop and full containment in safeRoot.
            overlaps = 0;
            // When the label is hidden, textFits is true by default and the method returns true
            // with zero overlaps.
            textFits = !DevelopmentTargetLabelVisible
                || targetLabel.preferredHeight
                <= ((RectTransform)targetLabel.transform).rect.height + 0.5f;
            if (!DevelopmentTargetLabelVisible) return true;
            // The label bounds are converted into safeRoot space so they are comparable with the
            // obstacle rects and with safeRoot.rect.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, (RectTransform)targetLabel.transform);
            Rect label = Rect.MinMaxRect(bounds.min.x, bounds.min.y,
                bounds.max.x, bounds.max.y);
            // The obstacle list is refreshed before counting. Each obstacle the label touches adds
            // one.
            CollectTargetLabelObstacles();
            foreach (Rect obstacle in targetLabelObstacles)
                if (label.Overlaps(obstacle)) overlaps++;
            // The backdrop must be active, at least 0.7 opaque, at the same anchored position as
            // the label (Vector2 equality) and no taller than the label plus 0.5.
            bool backdropFraming = targetLabelBackdrop != null
                && targetLabelBackdrop.gameObject.activeInHierarchy
                && targetLabelBackdrop.color.a >= 0.7f
                && targetLabelBackdrop.rectTransform.anchoredPosition
                    == ((RectTransform)targetLabel.transform).anchoredPosition
                && targetLabelBackdrop.rectTransform.rect.height
                    <= ((RectTransform)targetLabel.transform).rect.height + 0.5f;
            // Containing both the min and max corners of the label means the whole label lies
            // within safeRoot.rect.
            return overlaps == 0 && textFits && backdropFraming
                && safeRoot.rect.Contains(label.min) && safeRoot.rect.Contains(label.max);
        }
        /// <summary>Synthetic geometry for every safe-frame corner and obstacle
        /// centre with each caption copy, including loose and tight HUD reservations.</summary>
        public bool DevelopmentProbeTargetHudAvoidance(out int cases) {
            // Tests caption placement at each benchmark point with each of three caption texts,
            // then two synthetic frames where no placement should exist. ok accumulates across
            // every case.
            cases = 0;
            bool ok = true;
            // Text, position, size and visibility are captured so the finally block can restore
            // the live caption.
            string originalText = targetLabel.text;
            Vector2 originalPosition = targetLabel.rectTransform.anchoredPosition;
            Vector2 originalSize = targetLabel.rectTransform.sizeDelta;
            bool originalVisible = targetLabel.gameObject.activeSelf;
            // Obstacles are collected once, and their centres become extra benchmarks.
            CollectTargetLabelObstacles();
            // The fixed benchmarks are the origin, the four safe-area corners, and the max corner
            // scaled by 1.4 from the origin. Example: a max of (800,450) gives (1120,630), which
            // lies outside the frame.
            List<Vector2> benchmarks = new List<Vector2> {Vector2.zero,
                safeRoot.rect.min, safeRoot.rect.max,
                new Vector2(safeRoot.rect.xMin, safeRoot.rect.yMax),
                new Vector2(safeRoot.rect.xMax, safeRoot.rect.yMin),
                safeRoot.rect.max * 1.4f};
            foreach (Rect obstacle in targetLabelObstacles) benchmarks.Add(obstacle.center);
            try {
                // Cases from this loop equal (6 + obstacle count) × 3. With 4 obstacles that is
                // 30, and the two frame checks bring the total to 32.
                foreach (Vector2 benchmark in benchmarks) {
                    foreach (string text in new[] { "약점 노출 4.0초 · " +
                        "정면 공격 보너스", CombatHudText.TargetRiftMark(5f), "사거리 밖 · 빗나감" }) {
                        // The label is forced active on every pass because the visibility check
                        // below would otherwise fail on its own.
                        targetLabel.gameObject.SetActive(true);
                        targetLabel.text = text;
                        LayoutTargetLabel(benchmark);
                        // The rebuild after layout lets preferredHeight and the rects reflect the
                        // new text before they are measured.
                        Canvas.ForceUpdateCanvases();
                        // Because of short-circuiting, readability is only evaluated when the
                        // label is visible. Its out values are discarded.
                        ok &= DevelopmentTargetLabelVisible && DevelopmentTargetLabelReadable(
                            out int hudOverlaps, out bool fits);
                        cases++;
                    }
                }
                // A synthetic frame proves the final no-placement state.
                Rect frame = new Rect(0f, 0f, 400f, 200f);
                // The frame itself is listed as an obstacle, so every candidate position inside it
                // is blocked and the search is expected to fail.
                List<Rect> tight = new List<Rect> { frame };
                ok &= !TryFindWorldLabelPosition(frame.center, new Vector2(100f, 24f),
                    frame, tight, targetLabelXs, targetLabelYs, out _);
                cases++;
                // With no obstacles, a 500-wide caption still cannot fit in the 400-wide frame, so
                // this search is also expected to fail.
                tight.Clear();
                ok &= !TryFindWorldLabelPosition(frame.center, new Vector2(500f, 24f),
                    frame, tight, targetLabelXs, targetLabelYs, out _);
                cases++;
            } finally {
                // After restoring the label, SyncTargetLabelBackdrop realigns the backdrop with it
                // before the final rebuild.
                targetLabel.text = originalText;
                targetLabel.rectTransform.sizeDelta = originalSize;
                targetLabel.rectTransform.anchoredPosition = originalPosition;
                targetLabel.gameObject.SetActive(originalVisible);
                SyncTargetLabelBackdrop();
                Canvas.ForceUpdateCanvases();
            }
            return ok;
        }

        /// <summary>Sums overlaps for every visible full-combat indicator against
        /// the retained critical-notice footprint. The supplied notice rect is only
        /// the object composed by the caller; overlap itself comes from the
        /// AscentWorldUi indicator layout state.</summary>
        public int DevelopmentNoticeEdgeOverlaps(RectTransform notice) {
            // Returns -1 when the notice yields no rect, which is distinct from a count of zero
            // overlaps.
            if (!TryHudRect(notice, out Rect noticeRect, 8f)) return -1;
            int overlaps = 0;
            // Each indicator contributes at most one overlap. The single optional indicators are
            // reached through ?. so that an absent indicator passes null Root.
            foreach (DangerIndicator indicator in bossRuneLaneIndicators)
                Count(indicator.Root);
            foreach (DangerIndicator indicator in dangerIndicators) Count(indicator.Root);
            Count(bossTargetIndicator?.Root);
            Count(bossRuneAdaptIndicator?.Root);
            Count(bossRecoveryResumeIndicator?.Root);
            Count(partyCommandIndicator?.Root);
            return overlaps;
            // The local function captures noticeRect and the overlaps counter from the enclosing
            // method.
            void Count(RectTransform indicator) {
                if (TryHudRect(indicator, out Rect rect, 8f) && noticeRect.Overlaps(rect))
                    overlaps++;
            }
        }
        /// <summary>Real node layout: the probe region must be reserved, framed by
        /// the safe area, and separated from the occupied notice.</summary>
        public bool DevelopmentProbeNoticeReservation(RectTransform notice) {
            // Fails before creating anything when the notice has no usable rect.
            if (!TryHudRect(notice, out Rect occupied, 8f)) return false;
            // A temporary 230×60 node is parented under overlayRoot with worldPositionStays set to
            // false, so it takes local coordinates there.
            RectTransform probe = new GameObject("Notice Reservation Geometry Probe",
                typeof(RectTransform)).GetComponent<RectTransform>();
            try {
                probe.SetParent(overlayRoot, false);
                probe.sizeDelta = new Vector2(230f, 60f);
                // The layout pass is started before placement. The probe then asks for a spot near
                // the notice centre in a leftward direction, and reserved reports whether a spot
                // was granted.
                BeginEdgeGuidanceLayout();
                probe.anchoredPosition = PlaceEdgeGuidance(probe, occupied.center,
                    Vector2.left, out bool reserved);
                // Separation requires both a usable rect for the placed probe and no overlap with
                // the notice.
                bool separated = TryHudRect(probe, out Rect placed, 8f)
                    && !placed.Overlaps(occupied);
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, probe);
                bool framed = safeRoot.rect.Contains(bounds.min)
                    && safeRoot.rect.Contains(bounds.max);
                // Logs each of the three conditions separately, so a failing run shows which one
                // broke.
                Debug.Log($"[NoticeReservationGeometry] free={reserved} separated=" +
                    $"{separated} framed={framed} passed={reserved && separated && framed} " +
                    "syntheticGeometry=True");
                return reserved && separated && framed;
            } finally {
                // The probe is destroyed in finally even if a check throws. Unity's Destroy
                // removes it at the end of the frame.
                Destroy(probe.gameObject);
            }
        }
        /// <summary>Sums current combat-HUD overlaps with a critical notice.</summary>
        public int DevelopmentConnectionNoticeOverlaps(RectTransform notice) {
            // Returns -1 when the notice has no rect, as in the edge-overlap count.
            if (!TryHudRect(notice, out Rect noticeRect, 8f)) return -1;
            int overlaps = 0;
            // The announcement rect joins the list only while a boss attack warning is shown.
            // Otherwise that entry is null.
            foreach (RectTransform active in new[] { combatStatusHud, bossPanel, objectivePanel,
                BossAttackWarningActive ? ((Graphic)announcement).rectTransform : null }) {
                if (TryHudRect(active, out Rect rect, 8f) && noticeRect.Overlaps(rect)) overlaps++;
            }
            return overlaps;
        }
        public bool DevelopmentEncounterTextFits(out int clipped) {
            clipped = 0;
            foreach (Text text in new[] { bossTitle, bossAction, objectiveTitle, objectiveStatus }) {
                // Inactive texts are skipped. A text counts as clipped when its preferred height
                // exceeds its rect height by more than 1.
                if (text.gameObject.activeInHierarchy && text.preferredHeight
                    > text.rectTransform.rect.height + 1f) clipped++;
            }
            return clipped == 0;
        }
        /// <summary>The first room's seal objective shows the guide wording; other
        /// rooms use the translated objective title and status.</summary>
        public bool DevelopmentFirstRoomGuideMatches() {
            // The guide wording applies only to wave 1 with a SealRifts objective. waiting
            // additionally requires zero progress and this exact English status string.
            bool guide = game.Wave == 1 && game.ObjectiveType == EncounterObjectiveType.SealRifts;
            bool waiting = guide && game.ObjectiveProgress <= 0f
                && game.ObjectiveStatus == "ENTER AN UNSEALED RING // 0/3 SEALED";
            // Outside the waiting state, the expected status is the translated form of the current
            // status.
            string sourceStatus = EncounterObjectiveText.Status(game.ObjectiveStatus);
            // The title is compared with the fixed guide title in the guide case, and with the
            // translated title from objective type and boss name in other rooms.
            return objectiveTitle.text == (guide
                ? "균열 3곳 봉인 · 모든 적 처치"
                : EncounterObjectiveText.Title(game.ObjectiveType, game.BossDisplayName))
                && objectiveStatus.text == (waiting ? "파란 고리 안에 머무르면 자동 봉인 · 0/3 봉인"
                : sourceStatus);
        }
        /// <summary>Source key of the last presented objective status.</summary>
        public string DevelopmentPresentedObjectiveSource { get { return lastObjectiveStatusSource; } }
        /// <summary>Whether the objective panel is visible in the hierarchy.</summary>
        public bool DevelopmentObjectivePanelActive {
            get { return objectivePanel != null && objectivePanel.gameObject.activeInHierarchy; }
        }
        /// <summary>
        /// This reads sizeDelta.x, which equals the panel width only when its anchors do not
        /// stretch horizontally.
        /// </summary>
        public float DevelopmentObjectiveWidth { get { return objectivePanel.sizeDelta.x; } }
        /// <summary>True when the header is collideable and separated from the
        /// encounter panels and the combat status footprint; absence is always false.</summary>
        public bool DevelopmentPartyAvoidsEncounter(RectTransform party) {
            // The header must yield a rect and avoid the encounter panels. A combat status
            // footprint with no rect imposes no constraint.
            return TryHudRect(party, out Rect rect, 8f)
                && !OverlapsEncounterPanel(rect)
                && (!TryHudRect(combatStatusHud, out Rect status, 8f)
                    || !rect.Overlaps(status));
        }
        /// <summary>Presents the given objective at the given panel width and returns
        /// the rendered title and status text.</summary>
        public string DevelopmentPreviewKoreanObjective(EncounterObjectiveType type,
            string status, float progress, float width) {
            // Presents the objective with a fixed 1 argument, then applies the requested width.
            // The overlay and the panel are forced active, and layout runs as text, then HUD, then
            // enemy bars, before the rebuild. None of these changes is reverted afterwards.
            PresentObjective(type, status, progress, 1, game.BossDisplayName);
            objectivePanel.sizeDelta = new Vector2(width, objectivePanel.sizeDelta.y);
            overlayRoot.gameObject.SetActive(true);
            objectivePanel.gameObject.SetActive(true);
            LayoutEncounterText(); LayoutEncounterHud(); UpdateEnemyBars();
            Canvas.ForceUpdateCanvases();
            return objectiveTitle.text + "\n" + objectiveStatus.text;
        }
        /// <summary>Objective title and status use the expected fonts and every
        /// Hangul glyph they show is available.</summary>
        public bool DevelopmentObjectiveKoreanGlyphsReady() {
            // Font identity is checked by reference before any glyphs are checked.
            if (objectiveTitle.font != AscentUiFonts.Emphasis
                || objectiveStatus.font != AscentUiFonts.Body) return false;
            foreach (Text text in new[] { objectiveTitle, objectiveStatus }) {
                // Requesting the characters first fills the dynamic font texture, so HasCharacter
                // reflects what can actually be drawn. Only characters in the Hangul syllable
                // block U+AC00–U+D7A3 are checked. Digits and punctuation are ignored.
                text.font.RequestCharactersInTexture(text.text, text.fontSize, text.fontStyle);
                foreach (char ch in text.text)
                    if (ch >= 0xAC00 && ch <= 0xD7A3 && !text.font.HasCharacter(ch)) return false;
            }
            return true;
        }
        /// <summary>The objective texts are localized, rendered in full with the
        /// expected font for the current language, and every glyph is available.</summary>
        public bool DevelopmentObjectiveLocalizedTextReady(out string detail) {
            detail = string.Empty;
            foreach (Text text in new[] { objectiveTitle, objectiveStatus }) {
                // A plain Text that is not a LocalizedUiText fails the check immediately.
                if (!(text is LocalizedUiText localized)) return false;
                string rendered = localized.RenderedText;
                // Japanese uses the Japanese font for both texts. Every other language uses
                // Emphasis for the title and Body for the status.
                Font expected = GameLocalization.Current == GameLanguage.Japanese
                    ? AscentUiFonts.Japanese
                    : text == objectiveTitle ? AscentUiFonts.Emphasis : AscentUiFonts.Body;
                // detail collects name=text pairs up to and including the text that fails, which
                // helps diagnose failures.
                detail += localized.name + "=" + rendered + "; ";
                // Fails on a wrong font, on Hangul in a non-Korean language, or when the generator
                // shows fewer or more visible characters than the rendered string holds.
                if (localized.font != expected || (GameLocalization.Current
                    != GameLanguage.Korean && GameLocalization.HasHangul(rendered))
                    || localized.cachedTextGenerator.characterCountVisible != rendered.Length) return false;
                localized.font.RequestCharactersInTexture(rendered,
                    localized.fontSize, localized.fontStyle);
                // Control and whitespace characters need no glyph, so they are exempt from the
                // availability check.
                foreach (char character in rendered)
                    if (!char.IsControl(character) && !char.IsWhiteSpace(character)
                        && !localized.font.HasCharacter(character)) return false;
            }
            return true;
        }
        /// <summary>Checks every visible encounter text for clipping, the objective
        /// panel against the HUD footprint, and its framing in the safe area.</summary>
        public bool DevelopmentObjectiveKoreanLayoutReady(out string detail) {
            bool fits = DevelopmentEncounterTextFits(out int clipped);
            bool statusHud = TryHudRect(combatStatusHud, out Rect combatStatus, 8f);
            bool objectiveHud = TryHudRect(objectivePanel, out Rect objective, 8f);
            // Overlap is only evaluated when the objective panel yields a rect. The status
            // comparison applies only when the status footprint exists, and the boss comparison
            // only when the boss panel yields a rect.
            bool overlaps = objectiveHud && ((statusHud && objective.Overlaps(combatStatus))
                || (TryHudRect(bossPanel, out Rect boss, 8f) && objective.Overlaps(boss)));
            Bounds panelBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, objectivePanel);
            bool framed = safeRoot.rect.Contains(panelBounds.min)
                && safeRoot.rect.Contains(panelBounds.max);
            // The progress bar's container is measured in objectivePanel space, which checks that
            // the bar stays inside the panel.
            Bounds barBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                objectivePanel, objectiveFill.transform.parent);
            bool barFramed = objectivePanel.rect.Contains(barBounds.min)
                && objectivePanel.rect.Contains(barBounds.max);
            detail = $"clipped={clipped} status={statusHud} objective={objectiveHud} " +
                $"overlaps={overlaps} framed={framed} barFramed={barFramed}";
            // A hidden objective panel passes on text fit alone, because its layout is not
            // visible.
            return fits && (!objectivePanel.gameObject.activeInHierarchy
                || (objectiveHud && !overlaps && framed && barFramed));
        }
        /// <summary>Sums overlaps for every presented enemy bar and its floating
        /// target caption against the encounter panels.</summary>
        public int DevelopmentEnemyBarEncounterOverlaps() {
            int overlaps = 0;
            // Each bar can add up to two overlaps, one for its root and one for its target
            // caption.
            foreach (WorldBar bar in enemyBars) {
                Add(bar.Root);
                Add(((Graphic)bar.TargetLabel).rectTransform);
            }
            return overlaps;
            void Add(RectTransform presented) {
                if (TryHudRect(presented, out Rect rect, 8f)
                    && OverlapsEncounterPanel(rect)) overlaps++;
            }
        }
        public bool DevelopmentEncounterHudSeparated(out int overlaps) {
            overlaps = 0;
            // Without a status footprint there is nothing to separate from, so the check fails.
            if (!TryHudRect(combatStatusHud, out Rect combatStatus, 8f)) return false;
            bool evaluated = false;
            foreach (RectTransform panel in new[] { bossPanel, objectivePanel }) {
                // Null or hidden panels are skipped, but an active panel without a usable rect
                // fails the whole check.
                if (panel == null || !panel.gameObject.activeInHierarchy) continue;
                if (!TryHudRect(panel, out Rect rect, 8f)) return false;
                evaluated = true;
                if (rect.Overlaps(combatStatus)) overlaps++;
            }
            // evaluated stays false when neither panel is active, so having nothing to compare
            // also fails.
            return evaluated && overlaps == 0;
        }
        public bool BossCombatHudReady {
            // Ready requires the cached phase to match the current boss target's phase, a
            // non-negative fill and non-empty action text.
            get { return BossCombatHudActive && bossBarTarget != null
                && lastBossPhase == bossBarTarget.BossPhase && bossFill != null
                    && bossFill.fillAmount >= 0f && bossAction != null
                    && !string.IsNullOrEmpty(bossAction.text); }
        }
        /// <summary>Whether the boss panel lies within the safe area.</summary>
        public bool BossCombatHudFramed {
            get {
                // An inactive boss HUD or a missing safe root reports not framed rather than
                // throwing.
                if (!BossCombatHudActive || safeRoot == null) return false;
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, bossPanel);
                return safeRoot.rect.Contains(bounds.min) && safeRoot.rect.Contains(bounds.max);
            }
        }
        public int BossPhaseBannerPresentations { get; private set; }
        public bool PlayerDownedLabelVisible { get; private set; }
        /// <summary>
        /// The banner counts as active only while it is shown and the unscaled clock is before its
        /// deadline, so time scale has no effect on it.
        /// </summary>
        public bool BossPhaseBannerActive { get {
            return bossPhaseBanner != null && bossPhaseBanner.gameObject.activeSelf
                && Time.unscaledTime < bossPhaseBannerVisibleUntil; } }
        /// <summary>
        /// The announcement kinds below identify themselves by the leading characters of the shared
        /// announcement text.
        /// </summary>
        public bool TrinityClearAnnouncementActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("삼중 룬 성공"); } }
        /// <summary>
        /// The fit checks allow the preferred width to exceed the rect by at most 1.
        /// </summary>
        public bool TrinityClearAnnouncementFits { get { return TrinityClearAnnouncementActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f; } }
        public bool TrinityClearAnnouncementFramed { get {
            if (!TrinityClearAnnouncementActive || safeRoot == null) return false;
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform);
            return safeRoot.rect.Contains(b.min) && safeRoot.rect.Contains(b.max); } }
        public float TrinityClearAnnouncementHeightFraction { get {
            // Returns 0 for a missing element or a non-positive safe height, which avoids dividing
            // by zero. Example: a 90-tall announcement in a 900-tall safe area gives 0.1.
            if (announcement == null || safeRoot == null || safeRoot.rect.height <= 0f) return 0f;
            return RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform).size.y / safeRoot.rect.height; } }
        public bool TrinityBreakAnnouncementActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("삼중 룬 실패"); } }
        public bool WardenAdaptAnnouncementActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("보스 후속 공격"); } }
        public bool WardenRecoveryAnnouncementActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("보스 공격 완화"); } }
        public bool WardenResumeAnnouncementActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("보스 공격 재개"); } }
        public string WardenResumeAnnouncementText { get {
            return WardenResumeAnnouncementActive ? announcement.text : string.Empty; } }
        public bool WardenResumeAnnouncementFits { get { return WardenResumeAnnouncementActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f; } }
        public bool WardenResumeAnnouncementFramed { get {
            if (!WardenResumeAnnouncementActive || safeRoot == null) return false;
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform);
            return safeRoot.rect.Contains(b.min) && safeRoot.rect.Contains(b.max); } }
        public string WardenRecoveryAnnouncementText { get {
            return WardenRecoveryAnnouncementActive ? announcement.text : string.Empty; } }
        public bool WardenRecoveryAnnouncementFits { get { return WardenRecoveryAnnouncementActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f; } }
        public bool WardenRecoveryAnnouncementFramed { get {
            if (!WardenRecoveryAnnouncementActive || safeRoot == null) return false;
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform);
            return safeRoot.rect.Contains(b.min) && safeRoot.rect.Contains(b.max); } }
        public string WardenAdaptAnnouncementText { get {
            return WardenAdaptAnnouncementActive ? announcement.text : string.Empty; } }
        public bool WardenAdaptAnnouncementFits { get { return WardenAdaptAnnouncementActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f; } }
        public bool WardenAdaptAnnouncementFramed { get {
            if (!WardenAdaptAnnouncementActive || safeRoot == null) return false;
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform);
            return safeRoot.rect.Contains(b.min) && safeRoot.rect.Contains(b.max); } }
        /// <summary>
        /// Boss attack warnings are recognised by a leading exclamation mark.
        /// </summary>
        public bool BossAttackWarningActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("!"); } }
        /// <summary>
        /// Camera snapshot values have private setters and are filled elsewhere in the class.
        /// </summary>
        public Vector3 DevelopmentProjectionCameraPosition { get; private set; }
        public Quaternion DevelopmentProjectionCameraRotation { get; private set; }
        public float DevelopmentProjectionCameraFov { get; private set; }
        public int DevelopmentProjectionCameraFrame { get; private set; }
        public string BossAttackWarningText { get {
            return BossAttackWarningActive ? announcement.text : string.Empty; } }
        /// <summary>
        /// Unlike the title fit checks, which compare width, the warning fit compares preferred
        /// height with the rect height plus 1.
        /// </summary>
        public bool BossAttackWarningFits { get { return BossAttackWarningActive
            && announcement.preferredHeight
                <= announcement.rectTransform.rect.height + 1f; } }
        public bool BossAttackWarningFramed { get {
            if (!BossAttackWarningActive || safeRoot == null) return false;
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform);
            return safeRoot.rect.Contains(b.min) && safeRoot.rect.Contains(b.max); } }
        public bool FinalExecutionAnnouncementActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("처형 기회"); } }
        /// <summary>Timeout copy reuses the critical announcement.</summary>
        public bool FinalExecutionTimeoutAnnouncementActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("처형 실패"); } }
        public bool BossFinisherTitleActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && (announcement.text.StartsWith("합동 마무리") || announcement.text.StartsWith("보스 정화")
                || announcement.text.StartsWith("보상 획득")
                || announcement.text.StartsWith("보상 회수 중")); } }
        public bool WardenPrismAnnouncementActive { get {
            // Matches finisher titles that contain the reward name CombatHudText produces for this
            // key.
            return BossFinisherTitleActive && announcement.text.Contains(
                CombatHudText.RewardName("WARDEN PRISM")); } }
        public bool RiftWardenArrivalTitleActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && (announcement.text.StartsWith("PRISM SANCTUM")
                || announcement.text.StartsWith("RIFT CONVERGENCE")
                || announcement.text.StartsWith("RIFT WARDEN")); } }
        /// <summary>Any specialist arrival's critical-notice title.</summary>
        public bool SpecialistArrivalTitleActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && CombatHudText.SpecialistNoticeKind(announcement.text) == 0; } }
        /// <summary>
        /// Fit and framing apply only while an arrival title is showing, and otherwise report
        /// false.
        /// </summary>
        public bool SpecialistArrivalTitleFits { get { return SpecialistArrivalTitleActive
            && announcement.preferredWidth
                <= announcement.rectTransform.rect.width + 1f; } }
        public bool SpecialistArrivalTitleFramed { get {
            if (!SpecialistArrivalTitleActive || safeRoot == null) return false;
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, announcement.rectTransform);
            return safeRoot.rect.Contains(b.min) && safeRoot.rect.Contains(b.max); } }
        public bool SpecialistPurificationTitleActive { get { return announcement != null
            && announcement.gameObject.activeInHierarchy
            && CombatHudText.SpecialistNoticeKind(announcement.text) == 2; } }
    }
}
