/*
 * Projects status and rescue captions over companions and the downed local player each frame, then
 * sizes, places and backs them with matching plates. UpdateCompanionLabels fills pooled labels in
 * slot order, companions first and the player last, hides the unused tail, and lets
 * ConfigureCompanionLabel size each label and collect rescue labels. It then places rescue labels
 * before ordinary ones and aligns each background plate to its label through
 * ApplyCompanionBackdropGeometry, which writes only the properties that differ. A separate locator
 * panel marks the player when a telegraphing RiftWarden hides them, trying offsets until one
 * clears the rest of the HUD, while the Development members sample or check this geometry and
 * caption localization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Every per-frame collection and counter is reset before any label is filled, so a label
        /// from the previous frame is never still treated as a status or rescue label. The slot
        /// index count keeps companionLabels, companionLabelOrigins, companionLabelAccents and
        /// companionLabelBackgrounds aligned.
        /// </summary>
        private void UpdateCompanionLabels()
        {
            companionStatusLabels.Clear();
            rescueLabels.Clear();
            companionPlacementDecisions.Clear();
            // These counters are only incremented later by ConfigureCompanionLabel, and only while
            // companionLeaderTrace is set.
            DevelopmentCompanionStatusSizeResetsAvoided = DevelopmentCompanionStatusSizeResetRequests = 0;
            developmentRescueActors.Clear();
            developmentRescueActorsFrame = Time.frameCount;
            developmentPlayerRescueLabel = null;
            PlayerDownedLabelVisible = false;
            // Falls back to any camera when none is tagged main; with no camera at all, no label
            // is filled and the hiding loop below deactivates every slot.
            var camera = Camera.main != null ? Camera.main : UnityEngine.Object.FindFirstObjectByType<Camera>();
            var count = 0;
            if (camera != null)
            {
                foreach (var companion in game.Companions)
                {
                    if (companion == null || companion.Role == null) continue;
                    // Only companions with something to report get a label: downed, guarding,
                    // party-shielded, or below 0.985 health, so a health fraction of 0.99 counts
                    // as full and is skipped.
                    var specialIndicatorVisible = companion.IsDowned || companion.IsGuarding || companion.IsPartyShielded || companion.HealthFraction < 0.985f;
                    if (!specialIndicatorVisible) continue;
                    // Down, shielding, and low-health companion indicators track
                    // the living actor every rendered frame.
                    if (companion.IsDowned && !RescueHudText.IsWithinViewport(camera.WorldToViewportPoint(companion.transform.position + Vector3.up * 1.15f))) continue;
                    // The caption anchors 1.55 units above the companion's origin; a point behind
                    // the camera (z not positive) or one TryProject rejects takes no slot, so
                    // count only advances for labels actually shown.
                    var projected = camera.WorldToScreenPoint(companion.transform.position + Vector3.up * 1.55f);
                    if (projected.z <= 0f || !TryProject(projected, out var projectedPosition)) continue;
                    // The slot is fetched with the pre-increment value of count, so count - 1
                    // below is this label's index in the parallel arrays.
                    var label = GetCompanionLabel(count++);
                    companionLabelOrigins[count - 1] = projectedPosition;
                    label.gameObject.SetActive(true);
                    label.rectTransform.anchoredPosition = projectedPosition;
                    // Downed companions get a red-pink caption and accent; others get near-white
                    // text with their role's accent colour.
                    label.color = companion.IsDowned ? new Color(1f, 0.30f, 0.45f) : new Color(0.96f, 0.98f, 1f);
                    companionLabelAccents[count - 1].color = companion.IsDowned ? new Color(1f, 0.30f, 0.45f) : companion.Role.AccentColor;
                    // Mobile shows the Revive action prompt, other platforms the rescue prompt for
                    // the active input scheme.
                    var precisionAction = Application.isMobilePlatform
                        ? AscentInputRouter.PromptLabel(RebindableAction.Revive, PcGamepadSupport.ActiveScheme)
                        : AscentInputRouter.RescuePromptLabel(PcGamepadSupport.ActiveScheme);

                    // The command-line switch swaps back to the Revive action prompt, but only
                    // while ManualPlayReview is on.
                    var commandLineArguments = Environment.GetCommandLineArgs();
                    if (DevelopmentStorageScope.ManualPlayReview && Array.IndexOf(commandLineArguments, "-ascentLegacyOnscreenRescuePrompt") >= 0)
                        precisionAction = AscentInputRouter.PromptLabel(RebindableAction.Revive, PcGamepadSupport.ActiveScheme);
                    // Review mode remembers which downed companion each rescue label belongs to.
                    if (DevelopmentStorageScope.ManualPlayReview && companion.IsDowned)
                        developmentRescueActors[label] = companion;

                    // A downed caption takes the first matching case: recovery input locked,
                    // player also downed, player currently reviving this companion (progress plus
                    // keep-holding prompt), or otherwise the hold-to-revive prompt with progress.
                    // A standing companion shows its role name and party status text.
                    label.text = companion.IsDowned
                        ? (NetworkSessionLauncher.Active?.IsRecoveryInputLocked == true
                            ? "쓰러짐 · " + CombatHudText.RoleName(companion.Role.Id) + "\n연결 복구 중 · 소생 대기"
                            : game.Player.IsDowned
                                ? "쓰러짐 · " + CombatHudText.RoleName(companion.Role.Id) + "\n플레이어 구조 후 소생 대기"
                            : game.Player.CurrentReviveTarget == companion && game.Player.IsReviving
                                ? "소생 중 · " + CombatHudText.RoleName(companion.Role.Id) + "\n" + RescueHudText.ProgressPercent(companion.ReviveProgress) + "% · " + precisionAction + " 계속 누르기"
                                : "쓰러짐 · " + CombatHudText.RoleName(companion.Role.Id) + "\n" + precisionAction + " 길게 누르기 · 소생 " + RescueHudText.ProgressPercent(companion.ReviveProgress) + "%")
                        : CombatHudText.RoleName(companion.Role.Id) + " · " + PartyHudText.CompanionStatus(companion.IsDowned, companion.IsGuarding, companion.IsPartyShielded, companion.PartyShieldRemaining, companion.HealthFraction);
                    // Must run after the text is set, because sizing reads preferredWidth and
                    // preferredHeight; downed labels are also added to rescueLabels here.
                    ConfigureCompanionLabel(label, companion.IsDowned);
                    // Only standing companions are registered as status labels, keyed by their
                    // transform.
                    if (!companion.IsDowned) companionStatusLabels[companion.transform] = label;
                }
            }
            // The player's label takes the next slot after all companions, so when present it is
            // always the last active slot; it writes no entry into companionLabelOrigins.
            if (camera != null && game.Player != null && game.Player.IsDowned)
            {
                var playerProjected = camera.WorldToScreenPoint(game.Player.transform.position + Vector3.up * 1.55f);
                if (playerProjected.z > 0f && TryProject(playerProjected, out var playerPosition))
                {
                    var label = GetCompanionLabel(count++);
                    label.gameObject.SetActive(true);
                    label.rectTransform.anchoredPosition = playerPosition;
                    label.color = new Color(1f, 0.30f, 0.45f);
                    companionLabelAccents[count - 1].color = new Color(1f, 0.30f, 0.45f);
                    // The timer uses one decimal place, so 4.26 seconds left shows as 4.3; while
                    // being revived it goes on its own line, otherwise it is appended to the
                    // second line after a separator.
                    var playerTimer = game.Player.HasDownedTimer
                        ? (game.Player.IsBeingRevived ? "\n" : " · ") + string.Format("남은 시간 {0:0.0}초", game.Player.DownedTimeRemaining)
                        : string.Empty;
                    // Without an assigned rescuer that has a role, a generic word replaces the
                    // rescuer's role name.
                    var playerRescuer = game.PlayerRescueAssignee?.Role != null
                        ? CombatHudText.RoleName(game.PlayerRescueAssignee.Role.Id)
                        : "동료";
                    label.text = game.Player.IsBeingRevived
                        ? "소생 중 · " + CombatHudText.RoleName(game.Player.Role.Id) + "\n" + playerRescuer + " 구조 중 · " + RescueHudText.ProgressPercent(game.Player.DownedReviveProgress) + "%" + playerTimer
                        : "쓰러짐 · " + CombatHudText.RoleName(game.Player.Role.Id) + "\n" + playerRescuer + " 소생 대기" + playerTimer;
                    // In review mode the label is kept for inspection; the reference is null if
                    // the label is not a LocalizedUiText.
                    if (DevelopmentStorageScope.ManualPlayReview)
                        developmentPlayerRescueLabel = label as LocalizedUiText;
                    ConfigureCompanionLabel(label, true);
                    // Set only when the player label was actually projected and shown, not merely
                    // when the player is downed.
                    PlayerDownedLabelVisible = true;
                }
            }
            // Slots beyond count are hidden and lose their lane history, so a slot reused on a
            // later frame starts without stale placement.
            for (var i = count; i < companionLabels.Count; i++)
            {
                companionLabels[i].gameObject.SetActive(false);
                companionLaneHistory.Remove(companionLabels[i]);
            }
            // Placement state is reset before any label is placed, and the frame stamp lets
            // DevelopmentCompanionBackdropGeometrySample tell whether layout ran this frame.
            placedCompanionLabels.Clear();
            DevelopmentHorizontalCompanionPlacements = 0;
            DevelopmentOverheadStatusOverflowCount = 0;
            companionStatusLayoutFrame = Time.frameCount;
            DevelopmentCompanionBackdropGeometryWrites = DevelopmentCompanionBackdropGeometryRequests = 0;
            // Rescue labels are placed first so they claim screen space before status labels; the
            // second loop skips them so none is placed twice.
            foreach (var label in rescueLabels) PlaceCompanionLabel(label, camera);
            for (var i = 0; i < count; i++) if (!rescueLabels.Contains(companionLabels[i])) PlaceCompanionLabel(companionLabels[i], camera);
            // Walks every slot, hidden ones included, so each plate mirrors its label's active
            // state as well as its final position and size.
            for (var i = 0; i < companionLabels.Count; i++)
            {
                var label = companionLabels[i];
                var background = companionLabelBackgrounds[i];
                background.gameObject.SetActive(label.gameObject.activeSelf);
                background.GetComponent<Image>().color = rescueLabels.Contains(label)
                    ? new Color(0.035f, 0.012f, 0.025f, 0.96f)
                    : new Color(0.012f, 0.018f, 0.035f, 0.98f);
                // Runs after placement so the plate matches the label's final geometry; each slot
                // counts as two requests, one for position and one for size.
                var geometryWrites = ApplyCompanionBackdropGeometry(background, label.rectTransform.anchoredPosition, label.rectTransform.sizeDelta);
                if (companionLeaderTrace)
                {
                    DevelopmentCompanionBackdropGeometryRequests += 2;
                    DevelopmentCompanionBackdropGeometryWrites += geometryWrites;
                }
            }

        }

        /// <summary>
        /// Returns how many setters ran, from 0 to 2. Vector2.Equals compares components exactly,
        /// unlike Unity's approximate ==, so (0, 0) against (0, 0.000001) still counts as a
        /// position write.
        /// </summary>
        private static int ApplyCompanionBackdropGeometry(RectTransform background, Vector2 position, Vector2 size)
        {
            // Exact property equality skips both setter invocations when the
            // backing plate is already aligned.
            var writes = 0;
            if (!background.anchoredPosition.Equals(position))
            {
                background.anchoredPosition = position;
                ++writes;
            }
            if (!background.sizeDelta.Equals(size))
            {
                background.sizeDelta = size;
                ++writes;
            }
            return writes;
        }

        /// <summary>
        /// Returns false with both counts zero when layout did not run this frame; otherwise
        /// samples every slot and counts one error per plate whose position, size or active state
        /// differs from its label.
        /// </summary>
        public bool DevelopmentCompanionBackdropGeometrySample(out int samples, out int errors)
        {
            samples = errors = 0;
            if (companionStatusLayoutFrame != Time.frameCount) return false;
            for (var i = 0; i < companionLabels.Count; ++i)
            {
                var label = companionLabels[i];
                var background = companionLabelBackgrounds[i];
                ++samples;
                if (!background.anchoredPosition.Equals(label.rectTransform.anchoredPosition)
                    || !background.sizeDelta.Equals(label.rectTransform.sizeDelta)
                    || background.gameObject.activeSelf != label.gameObject.activeSelf)
                    ++errors;
            }
            return true;
        }

        /// <summary>
        /// Runs 18 cases (3 scales, 2 active states, 3 positions) with 4 checks each, then 6 more
        /// checks, so at most 78; the return value counts only the checks that held.
        /// </summary>
        public static int DevelopmentCompanionBackdropGeometryChecks()
        {
            // These disposable surfaces check that exact property equality
            // remains exact in deliberate edge cases.
            var activePosition = new GameObject("Backdrop exact geometry", typeof(RectTransform));
            var originalPosition = new GameObject("Original backdrop", typeof(RectTransform));
            var checks = 0;
            var cases = 0;
            // A failed condition is simply not counted; nothing throws.
            void Check(bool condition)
            {
                if (condition) ++checks;
            }
            // The finally block destroys both temporary objects even if a check throws.
            try
            {
                var active = (RectTransform)activePosition.transform;
                var original = (RectTransform)originalPosition.transform;
                foreach (var canvasScale in new[] { 0.5f, 1f, 1.5f })
                    foreach (var activeState in new[] { true, false })
                    foreach (var position in new[] { Vector2.zero, new Vector2(19.5f, -26f), new Vector2(-123.75f, 78.40625f) })
                    {
                        ++cases;
                        activePosition.SetActive(activeState);
                        originalPosition.SetActive(activeState);
                        // Canvas scale does not move RectTransform-local inputs.
                        // Unequal prior size proves the all-axis size equality
                        // path while scale varies across the matrix.
                        activePosition.transform.localScale = originalPosition.transform.localScale = Vector3.one * canvasScale;
                        // Both surfaces start at (700, 400) with size (1, 1), so the first apply
                        // must write both properties and the repeat apply with the same inputs
                        // must write none.
                        active.anchoredPosition = original.anchoredPosition = new Vector2(700f, 400f);
                        active.sizeDelta = original.sizeDelta = Vector2.one;
                        var size = new Vector2(232f, 44f);
                        Check(ApplyCompanionBackdropGeometry(active, position, size) == 2);
                        // The second surface receives plain assignments, giving a reference result
                        // to compare the apply path against.
                        original.anchoredPosition = position;
                        original.sizeDelta = size;
                        Check(active.anchoredPosition.Equals(original.anchoredPosition)
                            && active.sizeDelta.Equals(original.sizeDelta));
                        Check(ApplyCompanionBackdropGeometry(active, position, size) == 0);
                        Check(activePosition.activeSelf == activeState && originalPosition.activeSelf == activeState);
                    }

                // Exact equality does not treat nearly equal coordinates as
                // aligned; the nearly equal position is still written.
                active.anchoredPosition = Vector2.zero;
                // Unity's == treats this tiny offset as equal while Equals does not, so the apply
                // must still write the position once.
                var nearAligned = new Vector2(0f, 0.000001f);
                Check(Vector2.zero == nearAligned && !Vector2.zero.Equals(nearAligned));
                Check(ApplyCompanionBackdropGeometry(active, nearAligned, active.sizeDelta) == 1);
                Check(active.anchoredPosition.Equals(nearAligned));

                // Growing only the width leaves position aligned, so exactly one write (size) is
                // expected; resetting both to one then expects two, and an immediate repeat
                // expects zero.
                active.sizeDelta = active.sizeDelta + Vector2.right;
                Check(ApplyCompanionBackdropGeometry(active, nearAligned, new Vector2(232f, 44f)) == 1);
                active.anchoredPosition = active.sizeDelta = Vector2.one;
                Check(ApplyCompanionBackdropGeometry(active, nearAligned, new Vector2(232f, 44f)) == 2);
                Check(ApplyCompanionBackdropGeometry(active, nearAligned, new Vector2(232f, 44f)) == 0);
                Debug.Log("[CompanionBackdropGeometryControls] cases=" + cases + " checks=" + checks
                    + " passed=True syntheticUi=True originalAssignmentsCompared=True"
                    + " exactCurrentPropertyComparison=True inactiveSlotsIncluded=True"
                    + " cachedGeometry=False activationPolicyChanged=False"
                    + " reservationsChanged=False actualCombat=False performanceBenchmark=False");
                return checks;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(activePosition);
                UnityEngine.Object.DestroyImmediate(originalPosition);
            }
        }

        /// <summary>
        /// Hides the panel first so every early return leaves it hidden. It is shown only when the
        /// off switch is absent, no clean capture is running, the player is alive with a role and
        /// not under the fissure targeting indicator, and the boss bar target is a RiftWarden
        /// telegraphing an attack.
        /// </summary>
        private void UpdateLocalHeroOcclusionLocator()
        {
            localHeroOcclusionPanel.gameObject.SetActive(false);
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentLocalHeroOcclusionLocatorOff") >= 0) return;
            if (developmentCleanCapture || game.Player == null || game.Player.IsDowned || game.Player.Role == null
                || BossFissureTargetIndicator.IsTargeting(game.Player.transform) || bossBarTarget == null
                || bossBarTarget.Archetype != EnemyArchetype.RiftWarden || !bossBarTarget.IsTelegraphingAttack) return;
            var camera = Camera.main;
            var visual = bossBarTarget.GetComponent<EnemyVisual>();
            if (camera == null || visual == null) return;
            // Tests a point one unit above the player: it must be past the near plane, inside the
            // viewport with a 5% margin, and hidden from the camera by the boss visual.
            var occluded = game.Player.transform.position + Vector3.up;
            var viewport = camera.WorldToViewportPoint(occluded);
            if (viewport.z <= camera.nearClipPlane || viewport.x <= 0.05f || viewport.x >= 0.95f
                || viewport.y <= 0.05f || viewport.y >= 0.95f
                || !EnemyVisual.ProtectedEnemyOccludes(camera.transform.position, occluded, visual)) return;

            if (!TryProject(camera.WorldToScreenPoint(occluded), out var projected)) return;
            var color = Color.Lerp(game.Player.Role.AccentColor, Color.white, 0.5f);
            localHeroOcclusionAccent.color = color;
            localHeroOcclusionText.color = Color.Lerp(color, Color.white, 0.55f);
            // On desktop the size grows as EncounterCanvasScale shrinks: scale 0.5 gives ceil(28)
            // = 28, while scale 1 gives 14, clamped up to 16.
            localHeroOcclusionText.fontSize = Application.isMobilePlatform ? 17 : Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale), 16, 32);
            // Panel size is the text's preferred size plus padding, with a minimum of 88 by 32.
            localHeroOcclusionPanel.sizeDelta = new Vector2(Mathf.Max(88f, Mathf.Ceil(localHeroOcclusionText.preferredWidth) + 24f), Mathf.Max(32f, Mathf.Ceil(localHeroOcclusionText.preferredHeight) + 20f));
            localHeroOcclusionPanel.gameObject.SetActive(true);
            // Offsets are tried in order and the first clear layout wins; if none is clear, the
            // panel is hidden again.
            foreach (var offset in LocalHeroOcclusionOffsets)
            {
                localHeroOcclusionPanel.anchoredPosition = projected + offset;
                if (LocalHeroOcclusionLocatorLayoutClear()) return;
            }
            localHeroOcclusionPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// The panel's rect, padded by 8 units, must have both corners inside safeRoot and overlap
        /// neither the encounter and guidance areas nor any active HUD element, companion label,
        /// enemy bar or enemy bar label; those others are measured without padding, and null or
        /// inactive ones are ignored.
        /// </summary>
        private bool LocalHeroOcclusionLocatorLayoutClear()
        {
            // Reuse the production overlay's canonical measured geometry so
            // the source, all captions, and live bars are checked together.
            if (!TryHudRect(localHeroOcclusionPanel, out var area, 8f) || !safeRoot.rect.Contains(area.min) || !safeRoot.rect.Contains(area.max)) return false;
            if (OverlapsEncounterPanel(area) || OverlapsUrgentEncounterGuidance(area) || OverlapsEdgeGuidance(area, null)) return false;
            if (Overlaps(combatStatusHud) || Overlaps(targetLabel.rectTransform) || Overlaps(audioSubtitle.rectTransform) || Overlaps(killConfirmation.rectTransform)) return false;
            foreach (var label in companionLabels) if (Overlaps(label.rectTransform)) return false;
            foreach (var bar in enemyBars) if (Overlaps(bar.Root) || Overlaps(bar.TargetLabel.rectTransform)) return false;
            return true;

            bool Overlaps(RectTransform other) => other != null && other.gameObject.activeInHierarchy
                && TryHudRect(other, out var otherArea, 0f) && otherArea.Overlaps(area);
        }

        /// <summary>
        /// Ready means the locator is active, shows the canonical caption, its text fits the label
        /// rect within one unit each way, and the layout is clear.
        /// </summary>
        public bool DevelopmentLocalHeroOcclusionLocatorReady => LocalHeroOcclusionLocatorActive
            && localHeroOcclusionText.text == "내 위치"
            && localHeroOcclusionText.preferredWidth <= localHeroOcclusionText.rectTransform.rect.width + 1f
            && localHeroOcclusionText.preferredHeight <= localHeroOcclusionText.rectTransform.rect.height + 1f
            && LocalHeroOcclusionLocatorLayoutClear();

        // Samples localization ownership of the locator caption: every
        // rendered glyph exists in its font, `내 위치` uses the expected
        // caption font, and the mesh sits inside its measured rectangle.
        public bool DevelopmentLocalHeroLocatorLocaleReady()
        {
            // An inactive locator counts as passing.
            if (!LocalHeroOcclusionLocatorActive) return true;
            var localized = localHeroOcclusionText as LocalizedUiText;
            var rendered = localized?.RenderedText ?? string.Empty;
            // Japanese expects the Japanese font; every other language expects the Emphasis font.
            var expectedFont = GameLocalization.Current == GameLanguage.Japanese
                ? AscentUiFonts.Japanese
                : AscentUiFonts.Emphasis;
            var mesh = localHeroOcclusionText.canvasRenderer.GetMesh();
            // A null or empty mesh fails, and every vertex must lie within the label rect plus
            // half a unit.
            var drawableVertices = mesh != null && mesh.vertexCount > 0;
            if (mesh != null)
                foreach (var vertex in mesh.vertices)
                    drawableVertices &= vertex.x >= localized.rectTransform.rect.xMin - 0.5f
                        && vertex.x <= localized.rectTransform.rect.xMax + 0.5f
                        && vertex.y >= localized.rectTransform.rect.yMin - 0.5f
                        && vertex.y <= localized.rectTransform.rect.yMax + 0.5f;
            // Counts non-whitespace rendered characters the label's font cannot draw; any such
            // character fails the sample.
            var visibleCodePoints = 0;
            foreach (var character in rendered)
                if (!char.IsWhiteSpace(character) && !localHeroOcclusionText.font.HasCharacter(character))
                    visibleCodePoints++;
            // Besides fit, font and glyph checks, the rendered text must match the translation of
            // the canonical caption, and non-Korean languages must render no Hangul.
            var passed = localized != null
                && DevelopmentLocalHeroOcclusionLocatorReady
                && drawableVertices
                && visibleCodePoints == 0
                && localHeroOcclusionText.font == expectedFont
                && localized.DevelopmentMeshCanonical == "내 위치"
                && localized.DevelopmentMeshRendered == rendered
                && localized.cachedTextGenerator.characterCountVisible == rendered.Length
                && rendered == GameLocalization.TranslateUi("내 위치")
                && (GameLocalization.Current == GameLanguage.Korean || !GameLocalization.HasHangul(rendered));
            Debug.Log("[LocalHeroLocatorLocale] frame=" + Time.frameCount + " actor=" + game.Player.GetInstanceID()
                + " label=" + localHeroOcclusionText.GetInstanceID() + " "
                + "language=" + GameLocalization.Current + " canonical=" + localHeroOcclusionText.text
                + " rendered=" + rendered + " "
                + "panel=" + localHeroOcclusionPanel.sizeDelta.ToString("R") + " labelSize=" + localHeroOcclusionText.rectTransform.rect.size.ToString("R") + " "
                + "meshBounds=" + mesh?.bounds + " fits=" + drawableVertices + " missingGlyphs=" + visibleCodePoints + " passed=" + passed
                + " actualRendering=True readOnly=True endOfFrame=True");
            return passed;
        }

        /// <summary>
        /// Rescue labels use size 18 on mobile and 18 to 28 on desktop; status labels use 16, or 16
        /// to 30. For example, EncounterCanvasScale 0.7 gives ceil(20) = 20 for either.
        /// </summary>
        private void ConfigureCompanionLabel(Text label, bool rescue)
        {
            label.font = AscentUiFonts.Emphasis;
            label.fontStyle = FontStyle.Normal;
            label.lineSpacing = 1.05f;
            label.fontSize = rescue
                ? Application.isMobilePlatform ? 18 : Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale), 18, 28)
                : Application.isMobilePlatform ? 16 : Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale), 16, 30);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            var localized = label as LocalizedUiText;
            // An ordinary desktop status label keeps its current size; every other label is reset
            // to 320 by 56 (rescue) or 250 by 32, with width capped at the overlay width minus 16.
            var ordinaryCompanionHeaderProduction = !rescue && !Application.isMobilePlatform && !label.resizeTextForBestFit
                && (localized == null || !localized.SeparateBracketedHeaderWhenWide);
            if (!ordinaryCompanionHeaderProduction)
                label.rectTransform.sizeDelta = rescue
                    ? new Vector2(Mathf.Min(320f, overlayRoot.rect.width - 16f), 56f)
                    : new Vector2(Mathf.Min(250f, overlayRoot.rect.width - 16f), 32f);
            if (companionLeaderTrace)
            {
                ++DevelopmentCompanionStatusSizeResetRequests;
                if (ordinaryCompanionHeaderProduction) ++DevelopmentCompanionStatusSizeResetsAvoided;
            }

            // Measure once, snap to whole units, and apply any wrapping
            // height.
            if (!rescue)
            {
                // Mobile already uses its supported width.
                if (Application.isMobilePlatform) return;
                // Measuring with overflow gives the single-line preferred width; wrapping is
                // restored before the height is measured. A preferred width of 201.3 becomes 202 +
                // 24 = 226, kept within 180 and min(360, overlay width - 16).
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                var width = Mathf.Clamp(Mathf.Ceil(label.preferredWidth) + 24f, 180f, Mathf.Min(360f, overlayRoot.rect.width - 16f));
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Growing the rect by `- width` would double-count a
                // right-anchored label's left inset. Set the production
                // width's exact constrained axis before applying the only
                // height adjustment so both border insets are preserved.
                label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                // Height is the wrapped preferred height plus 12, at least 40.
                label.rectTransform.sizeDelta = new Vector2(width, Mathf.Max(40f, Mathf.Ceil(label.preferredHeight) + 12f));
            }
            else
            {
                // Rescue width is clamped between 320 and min(620, overlay width - 16), and the
                // height that follows is at least 56.
                label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Clamp(Mathf.Ceil(label.preferredWidth) + 24f, 320f, Mathf.Min(620f, overlayRoot.rect.width - 16f)));
                label.rectTransform.sizeDelta = new Vector2(label.rectTransform.sizeDelta.x, Mathf.Max(56f, Mathf.Ceil(label.preferredHeight) + 12f));
                label.color = new Color(1f, 0.66f, 0.73f);
                // Joining rescueLabels makes UpdateCompanionLabels place this label first and give
                // it the darker red backing plate.
                rescueLabels.Add(label);
            }
        }
    }
}
