/*
 * Builds two overlays from code-made panels and texts: a room-transition card and a host-recovery
 * overlay. It also creates the blessing and hero-switch buttons, whose clicks call into the game,
 * and offers development checks that read the live route and blessing menus. The build methods
 * store the objects they create in fields so other code in the class can fill and animate them.
 * The recovery overlay starts at alpha 0 with its completion notice inactive. The development
 * checks change nothing: they compare game state and recomputed labels with what is visible,
 * inspect text meshes and screen rectangles, and return a pass flag plus a one-line detail string.
 */
using System;

namespace Bririno.Ascent
{
    // Overlay construction, blessing and hero switch buttons, and development
    // readiness checks for the route and blessing decision menus.
    public sealed partial class AscentRuntimeUi
    {
        /// <summary>
        /// Centers a 760x230 card on safeRoot, with the title near the top, the description in the
        /// middle and a status line along the bottom edge; only the title and body texts are kept
        /// in fields for later filling.
        /// </summary>
        private void BuildRoomTransitionOverlay()
        {
            roomTransitionPanel = CreatePanel("Room Transition", safeRoot, new UnityEngine.Color(0.018f, 0.025f, 0.075f, 0.96f));
            SetAnchored(roomTransitionPanel, new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(760f, 230f), new UnityEngine.Vector2(0.5f, 0.5f));
            roomTransitionTitleText = CreateText("Room Title", roomTransitionPanel, 32, UnityEngine.TextAnchor.MiddleCenter, UnityEngine.Color.white, true);
            SetAnchored(roomTransitionTitleText.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -34f), new UnityEngine.Vector2(690f, 52f), new UnityEngine.Vector2(0.5f, 1f));
            roomTransitionBodyText = CreateText("Room Description", roomTransitionPanel, 19, UnityEngine.TextAnchor.MiddleCenter, new UnityEngine.Color(0.75f, 0.82f, 0.96f), true);
            SetAnchored(roomTransitionBodyText.rectTransform, new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0f, -12f), new UnityEngine.Vector2(680f, 86f), new UnityEngine.Vector2(0.5f, 0.5f));
            // The status line gets fixed text here and is held by no field, so it cannot be
            // changed later through this class.
            var gateStatus = CreateText("Gate Status", roomTransitionPanel, 16, UnityEngine.TextAnchor.MiddleCenter, new UnityEngine.Color(0.48f, 0.9f, 1f), true);
            gateStatus.text = "균열 관문 동기화 중";
            SetAnchored(gateStatus.rectTransform, new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0f, 18f), new UnityEngine.Vector2(650f, 30f), new UnityEngine.Vector2(0.5f, 0f));
        }

        /// <summary>
        /// Stretches a translucent backdrop over safeRoot, then centers a 790x310 frame on it that
        /// holds the rotated rune glyphs, the title, stage and detail texts, a progress bar, step
        /// labels and an input-lock line; a completion notice sits beside the frame as a direct
        /// child of the backdrop.
        /// </summary>
        private void BuildRecoveryTransitionOverlay()
        {
            recoveryTransitionPanel = CreatePanel("Host Recovery Transition", safeRoot, new UnityEngine.Color(0.006f, 0.01f, 0.035f, 0.88f));
            recoveryTransitionBackdrop = recoveryTransitionPanel.GetComponent<UnityEngine.UI.Image>();
            Stretch(recoveryTransitionPanel, 0f);
            // A CanvasGroup at alpha 0 hides the backdrop and every child while they stay active,
            // so the overlay is revealed by raising alpha rather than by activating objects.
            recoveryTransitionCanvas = recoveryTransitionPanel.gameObject.AddComponent<UnityEngine.CanvasGroup>();
            recoveryTransitionCanvas.alpha = 0f;

            var frame = CreatePanel("Recovery Frame", recoveryTransitionPanel, new UnityEngine.Color(0.018f, 0.035f, 0.09f, 0.98f));
            SetAnchored(frame, new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(790f, 310f), new UnityEngine.Vector2(0.5f, 0.5f));
            var topAccent = CreatePanel("Top Rift Accent", frame, new UnityEngine.Color(0.22f, 0.86f, 1f, 1f));
            SetAnchored(topAccent, new UnityEngine.Vector2(0.5f, 1f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(790f, 4f), new UnityEngine.Vector2(0.5f, 1f));
            var bottomAccent = CreatePanel("Bottom Rift Accent", frame, new UnityEngine.Color(0.48f, 0.3f, 1f, 0.9f));
            SetAnchored(bottomAccent, new UnityEngine.Vector2(0.5f, 0f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(790f, 3f), new UnityEngine.Vector2(0.5f, 0f));

            // Both runes and the core share the left-middle anchor with a 132 px offset, so their
            // centers coincide: the outer square is 154 px, the inner 104 px and the core 18 px.
            recoveryGlyphOuter = CreateRect("Outer Recovery Rune", frame);
            SetAnchored(recoveryGlyphOuter, new UnityEngine.Vector2(0f, 0.5f), new UnityEngine.Vector2(132f, 0f), new UnityEngine.Vector2(154f, 154f), new UnityEngine.Vector2(0.5f, 0.5f));
            recoveryGlyphInner = CreateRect("Inner Recovery Rune", frame);
            SetAnchored(recoveryGlyphInner, new UnityEngine.Vector2(0f, 0.5f), new UnityEngine.Vector2(132f, 0f), new UnityEngine.Vector2(104f, 104f), new UnityEngine.Vector2(0.5f, 0.5f));
            // This must run after SetAnchored, because BuildRecoveryRuneFrame sizes its edges from
            // root.sizeDelta; for the outer rune that gives 154x4 top and bottom bars and 4x154
            // side bars.
            BuildRecoveryRuneFrame(recoveryGlyphOuter, new UnityEngine.Color(0.2f, 0.85f, 1f, 0.9f), 4f);
            BuildRecoveryRuneFrame(recoveryGlyphInner, new UnityEngine.Color(0.55f, 0.34f, 1f, 0.9f), 3f);
            var runeCore = CreatePanel("Recovery Rune Core", frame, new UnityEngine.Color(0.3f, 0.92f, 1f, 0.92f));
            SetAnchored(runeCore, new UnityEngine.Vector2(0f, 0.5f), new UnityEngine.Vector2(132f, 0f), new UnityEngine.Vector2(18f, 18f), new UnityEngine.Vector2(0.5f, 0.5f));
            // The core is turned 45 degrees like the rune frames, so all three nest as diamonds.
            runeCore.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 45f);

            // The text column starts 245 px from the frame's left edge, which clears the outer
            // diamond: half its diagonal is 154 × √2 / 2 ≈ 108.9, so it reaches about 132 + 108.9
            // ≈ 241 px.
            recoveryTransitionTitleText = CreateText("Recovery Title", frame, 27, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.Color.white, true);
            recoveryTransitionTitleText.fontStyle = UnityEngine.FontStyle.Bold;
            SetAnchored(recoveryTransitionTitleText.rectTransform, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(245f, -34f), new UnityEngine.Vector2(510f, 48f), new UnityEngine.Vector2(0f, 1f));
            recoveryTransitionStageText = CreateText("Recovery Stage", frame, 18, UnityEngine.TextAnchor.MiddleLeft, new UnityEngine.Color(0.42f, 0.9f, 1f), true);
            SetAnchored(recoveryTransitionStageText.rectTransform, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(245f, -90f), new UnityEngine.Vector2(510f, 36f), new UnityEngine.Vector2(0f, 1f));
            recoveryTransitionDetailText = CreateText("Recovery Detail", frame, 16, UnityEngine.TextAnchor.MiddleLeft, new UnityEngine.Color(0.7f, 0.78f, 0.94f), true);
            SetAnchored(recoveryTransitionDetailText.rectTransform, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(245f, -131f), new UnityEngine.Vector2(510f, 32f), new UnityEngine.Vector2(0f, 1f));

            var progress = CreatePanel("Recovery Progress", frame, new UnityEngine.Color(0.035f, 0.055f, 0.12f, 1f));
            SetAnchored(progress, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(245f, -181f), new UnityEngine.Vector2(500f, 13f), new UnityEngine.Vector2(0f, 1f));
            // A horizontal filled image that starts at fillAmount 0 shows an empty bar; raising
            // fillAmount toward 1 extends it across the track.
            recoveryTransitionProgressFill = CreatePanel("Recovery Progress Fill", progress, new UnityEngine.Color(0.25f, 0.86f, 1f, 1f)).GetComponent<UnityEngine.UI.Image>();
            recoveryTransitionProgressFill.type = UnityEngine.UI.Image.Type.Filled;
            recoveryTransitionProgressFill.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            recoveryTransitionProgressFill.fillAmount = 0f;
            Stretch(recoveryTransitionProgressFill.rectTransform, 1f);

            // Each step text gets the label at its own index and sits 125 px to the right of the
            // previous one: slot 0 at x 245 and slot 3 at 620, each 118 px wide, so the last ends
            // at 738 inside the 790 px frame.
            var stepLabels = new[] { "01 연결", "02 방장", "03 파티", "04 복원" };
            for (int i = 0; i < recoveryTransitionStepTexts.Length; i++)
            {
                recoveryTransitionStepTexts[i] = CreateText("Recovery Step " + (i + 1), frame, 14, UnityEngine.TextAnchor.MiddleCenter, new UnityEngine.Color(0.35f, 0.42f, 0.58f), true);
                recoveryTransitionStepTexts[i].text = stepLabels[i];
                SetAnchored(recoveryTransitionStepTexts[i].rectTransform, new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(245f + i * 125f, 50f), new UnityEngine.Vector2(118f, 26f), new UnityEngine.Vector2(0f, 0f));
            }
            recoveryTransitionInputText = CreateText("Recovery Input Lock", frame, 14, UnityEngine.TextAnchor.MiddleLeft, new UnityEngine.Color(0.8f, 0.84f, 0.96f), true);
            SetAnchored(recoveryTransitionInputText.rectTransform, new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(245f, 16f), new UnityEngine.Vector2(510f, 32f), new UnityEngine.Vector2(0f, 0f));

            // The notice is pinned 28 px in from the backdrop's top-right corner and 190 px down;
            // as a child of the backdrop it is still subject to the CanvasGroup alpha even after
            // it is activated.
            recoveryCompletePanel = CreatePanel("Recovery Complete Notice", recoveryTransitionPanel, new UnityEngine.Color(0.018f, 0.07f, 0.065f, 0.96f));
            SetAnchored(recoveryCompletePanel, new UnityEngine.Vector2(1f, 1f), new UnityEngine.Vector2(-28f, -190f), new UnityEngine.Vector2(450f, 100f), new UnityEngine.Vector2(1f, 1f));
            recoveryCompleteTitle = CreateText("Complete Title", recoveryCompletePanel, 24, UnityEngine.TextAnchor.MiddleLeft, new UnityEngine.Color(0.55f, 1f, 0.78f), true);
            SetAnchored(recoveryCompleteTitle.rectTransform, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(18f, -10f), new UnityEngine.Vector2(414f, 36f), new UnityEngine.Vector2(0f, 1f));
            recoveryCompleteBody = CreateText("Complete Body", recoveryCompletePanel, 16, UnityEngine.TextAnchor.MiddleLeft, new UnityEngine.Color(0.85f, 0.95f, 0.92f), true);
            SetAnchored(recoveryCompleteBody.rectTransform, new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(18f, 16f), new UnityEngine.Vector2(414f, 30f), new UnityEngine.Vector2(0f, 0f));
            recoveryCompleteTitle.text = "파티 연결 복구 완료";
            recoveryCompleteBody.text = "이동·공격을 다시 사용할 수 있습니다";
            // A 3 px strip along the notice's bottom starts full; because it uses a horizontal
            // fill, lowering fillAmount shortens it from the right.
            recoveryCompleteProgress = CreatePanel("Complete Progress", recoveryCompletePanel, new UnityEngine.Color(0.3f, 1f, 0.66f)).GetComponent<UnityEngine.UI.Image>();
            SetAnchored(recoveryCompleteProgress.rectTransform, new UnityEngine.Vector2(0.5f, 0f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(450f, 3f), new UnityEngine.Vector2(0.5f, 0f));
            recoveryCompleteProgress.type = UnityEngine.UI.Image.Type.Filled;
            recoveryCompleteProgress.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            recoveryCompleteProgress.fillAmount = 1f;
            // Turning off raycasts on every graphic in the notice keeps it from catching pointer
            // input, and it stays inactive until other code shows it.
            foreach (var graphic in recoveryCompletePanel.GetComponentsInChildren<UnityEngine.UI.Graphic>()) graphic.raycastTarget = false;
            recoveryCompletePanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Draws a hollow square outline of four bars, each spanning a full side of root at the
        /// given thickness, then turns root 45 degrees. Bar lengths come from root.sizeDelta, so
        /// root must already be sized with non-stretching anchors. GetComponentsInChildren also
        /// returns images on root itself, so every image in the rune stops catching raycasts.
        /// </summary>
        private static void BuildRecoveryRuneFrame(UnityEngine.RectTransform root, UnityEngine.Color color, float thickness)
        {
            var top = CreatePanel("Top", root, color);
            SetAnchored(top, new UnityEngine.Vector2(0.5f, 1f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(root.sizeDelta.x, thickness), new UnityEngine.Vector2(0.5f, 1f));
            var bottom = CreatePanel("Bottom", root, color);
            SetAnchored(bottom, new UnityEngine.Vector2(0.5f, 0f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(root.sizeDelta.x, thickness), new UnityEngine.Vector2(0.5f, 0f));
            var left = CreatePanel("Left", root, color);
            SetAnchored(left, new UnityEngine.Vector2(0f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(thickness, root.sizeDelta.y), new UnityEngine.Vector2(0f, 0.5f));
            var right = CreatePanel("Right", root, color);
            SetAnchored(right, new UnityEngine.Vector2(1f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(thickness, root.sizeDelta.y), new UnityEngine.Vector2(1f, 0.5f));
            foreach (var image in root.GetComponentsInChildren<UnityEngine.UI.Image>()) image.raycastTarget = false;
            root.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 45f);
        }

        /// <summary>
        /// Returns the index of the first blessing button that is active and is the EventSystem's
        /// current selection. It returns -1 when nothing matches, including when there is no
        /// EventSystem, because the null-conditional comparison is then false.
        /// </summary>
        public int DevelopmentSelectedBlessingIndex
        {
            get
            {
                for (int i = 0; i < blessingButtons.Length; i++)
                    if (blessingButtons[i] != null && blessingButtons[i].gameObject.activeInHierarchy &&
                        UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject == blessingButtons[i].gameObject)
                        return i;
                return -1;
            }
        }

        /// <summary>
        /// This is the blessing-visibility input that DevelopmentPacingMenuFrameReady compares with
        /// the game state, and it gates DevelopmentBlessingLabelsKorean.
        /// </summary>
        public bool DevelopmentBlessingPanelVisible
        {
            get { return upgradePanel != null && upgradePanel.gameObject.activeInHierarchy; }
        }

        /// <summary>
        /// Passes only when the game state, the visible panels, each offer button and label, and
        /// the selection prompt all agree for the phase. The phase must be exactly "route" or
        /// "blessing"; any other value fails, but offers, buttons and texts are still taken from
        /// the blessing side so that detail can be built.
        /// </summary>
        public bool DevelopmentPacingMenuFrameReady(string phase, out string detail)
        {
            // The detail is preset so that the early return still explains itself.
            detail = "runtime game or player missing";
            if (game == null || game.Player == null) return false;
            bool isRoute = phase == "route";
            bool isBlessing = phase == "blessing";
            bool routeVisible = routePanel != null && routePanel.gameObject.activeInHierarchy;
            bool blessingVisible = DevelopmentBlessingPanelVisible;
            // Every state flag must match the phase. For "route" that means ChoosingRoute true,
            // ShowUpgradeChoices false, the route panel shown and the blessing panel hidden;
            // "blessing" is the reverse. The game must also not be paused, in a room transition,
            // over or complete.
            bool passed = (isRoute || isBlessing) && !game.IsPaused && !game.IsRoomTransitioning && !game.IsRunOver &&
                !game.IsRunComplete && game.ChoosingRoute == isRoute && game.Player.ShowUpgradeChoices == isBlessing &&
                routeVisible == isRoute && blessingVisible == isBlessing;
            var copies = new System.Collections.Generic.List<string>();
            bool fullOfferMeshes = true;
            int offerCount = isRoute ? game.RouteOptions.Length : game.BlessingOffers.Length;
            var buttons = isRoute ? routeButtons : blessingButtons;
            var texts = isRoute ? routeTexts : upgradeTexts;
            // There must be at least one offer and no more offers than buttons: 3 offers with 3
            // buttons passes, 0 or 4 fails. The loop still visits every button, and buttons past
            // the offer count must be inactive.
            passed &= offerCount > 0 && offerCount <= buttons.Length;
            for (int i = 0; i < buttons.Length; i++)
            {
                bool offered = i < offerCount;
                if (buttons[i] == null)
                {
                    passed = false;
                    continue;
                }
                passed &= buttons[i].gameObject.activeInHierarchy == offered;
                if (!offered) continue;
                // The expected label is rebuilt from the game. A route uses RoomRouteLabel; a
                // blessing uses the player's current stack count for that blessing id, so a label
                // showing an out-of-date stack count fails.
                string expected = isRoute
                    ? game.RoomRouteLabel(game.RouteOptions[i])
                    : game.BlessingOffers[i].Label(game.Player.GetBlessingStacks(game.BlessingOffers[i].Id));
                // Only LocalizedUiText exposes RenderedText and the mesh bookkeeping, so a label
                // of plain Text fails.
                var text = texts[i] as LocalizedUiText;
                if (text is null)
                {
                    passed = false;
                    continue;
                }
                string rendered = text.RenderedText;
                // Counts rendered characters the label's font cannot draw, skipping whitespace and
                // control characters such as line breaks.
                int missingGlyphs = 0;
                foreach (char character in rendered)
                    if (!char.IsWhiteSpace(character) && !char.IsControl(character) && !text.font.HasCharacter(character)) missingGlyphs++;
                // The canonical text must equal the expected label and the rendered text must
                // equal its translation. Outside Korean the rendered text must contain no Hangul,
                // which catches untranslated strings.
                passed &= buttons[i].interactable && text.gameObject.activeInHierarchy && text.text == expected &&
                    rendered == GameLocalization.TranslateUi(expected) && missingGlyphs == 0 &&
                    (GameLocalization.Current == GameLanguage.Korean || !GameLocalization.HasHangul(rendered));
                // The full-mesh test compares visible generated characters with the rendered
                // length. It only reaches detail and does not change passed.
                fullOfferMeshes &= text.cachedTextGenerator.characterCountVisible == rendered.Length;
                // Each entry reads as "index:visible/length:text", with line breaks replaced by
                // '|' so detail stays on one line.
                copies.Add(string.Format("{0}:{1}/{2}:{3}", i, text.cachedTextGenerator.characterCountVisible, rendered.Length, rendered.Replace('\n', '|')));
            }
            // The selection is null when there is no EventSystem or nothing is selected. The
            // prompt is ready only if the selection is active, interactable and inside this
            // phase's panel, and the prompt text equals what FormatSelectionPrompt produces from
            // that same selection, input scheme and platform.
            var selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject?.GetComponent<UnityEngine.UI.Selectable>();
            var panel = isRoute ? routePanel : upgradePanel;
            var prompt = menuSelectionPrompt as LocalizedUiText;
            // An empty string stands in when the prompt is not a LocalizedUiText, so detail can
            // still be formatted.
            string promptText = prompt?.RenderedText ?? string.Empty;
            bool promptReady = selected != null && selected.IsActive() && selected.IsInteractable() &&
                selected.transform.IsChildOf(panel) && prompt != null && prompt.gameObject.activeInHierarchy &&
                prompt.text == FormatSelectionPrompt(SelectedActionLabel(selected), selected is UnityEngine.UI.InputField, PcGamepadSupport.ActiveScheme, UnityEngine.Application.isMobilePlatform) &&
                (GameLocalization.Current == GameLanguage.Korean || !GameLocalization.HasHangul(promptText)) &&
                prompt.cachedTextGenerator.characterCountVisible == promptText.Length;
            passed &= promptReady;
            detail = string.Format("frame={0} wave={1} phase={2} routeState={3} blessingState={4} routeVisible={5} blessingVisible={6} offers={7} fullOfferMeshes={8} promptReady={9} prompt={10} copies=[{11}] physicalInput=False fullMenuLayoutCertified=False passed={12}",
                new object[] { UnityEngine.Time.frameCount, game.Wave, phase, game.ChoosingRoute, game.Player.ShowUpgradeChoices, routeVisible, blessingVisible, offerCount, fullOfferMeshes, promptReady, promptText, string.Join(" || ", copies), passed });
            return passed;
        }

        /// <summary>
        /// A layout check. The panel must sit at least 16 px inside Screen.safeArea and at least 8
        /// px above the prompt footer. Each active offer card must be at least 2 px inside the
        /// panel, 8 px below the title and 8 px right of the previous card, and its text must be
        /// large enough and fully meshed. Any phase other than "route" is handled as blessing.
        /// </summary>
        public bool DevelopmentDecisionMenuReadabilityReady(string phase, out string detail)
        {
            var panel = phase == "route" ? routePanel : upgradePanel;
            var texts = phase == "route" ? routeTexts : upgradeTexts;
            var buttons = phase == "route" ? routeButtons : blessingButtons;
            // A missing panel or footer yields an all-zero rect. With no footer, for example, the
            // footer test reduces to the panel's bottom being at least 8 px above the screen
            // bottom.
            var panelRect = DevelopmentDecisionScreenRect(panel);
            var safeArea = UnityEngine.Screen.safeArea;
            var footerRect = DevelopmentDecisionScreenRect(menuSelectionPromptRoot);
            // The safe area and the converted rects are both in screen pixels. On a 1920 px-wide
            // safe area starting at 0, the panel must span no more than x 16 to 1904.
            bool passed = panel != null && panel.gameObject.activeInHierarchy &&
                panelRect.xMin >= safeArea.xMin + 16f && panelRect.xMax <= safeArea.xMax - 16f &&
                panelRect.yMin >= safeArea.yMin + 16f && panelRect.yMax <= safeArea.yMax - 16f &&
                panelRect.yMin >= footerRect.yMax + 8f;
            // The minimum starts at float.MaxValue so the first card sets it. If no card is active
            // it stays there, but hasPreviousCard then fails the result.
            float minimumOfferPixels = float.MaxValue;
            bool fullMeshes = true;
            bool textFits = true;
            bool submittedFits = true;
            bool submittedCopiesMatch = true;
            var measures = new System.Collections.Generic.List<string>();
            var previousCard = default(UnityEngine.Rect);
            bool hasPreviousCard = false;
            bool roleClearance = true;
            // The title is looked up by its child name "Title"; when it is absent, every card
            // fails the title-clearance test.
            var title = panel != null ? panel.Find("Title") as UnityEngine.RectTransform : null;
            var titleRect = DevelopmentDecisionScreenRect(title);
            for (int i = 0; i < texts.Length; i++)
            {
                // A null or inactive button counts as an absent card and is skipped without
                // failing the check.
                if (buttons[i] == null || !buttons[i].gameObject.activeInHierarchy) continue;
                var text = texts[i] as LocalizedUiText;
                if (text is null)
                {
                    passed = false;
                    continue;
                }
                var rect = text.rectTransform;
                var screenRect = DevelopmentDecisionScreenRect(rect);
                // Estimates the on-screen font size as fontSize times screen width over local
                // width. With fontSize 18 and a 200-unit rect, 140 screen px gives 12.6 and passes
                // the 11.9 floor, while 130 px gives 11.7 and fails. Max(1) avoids dividing by
                // zero.
                float offerPixels = text.fontSize * screenRect.width / UnityEngine.Mathf.Max(1f, rect.rect.width);
                minimumOfferPixels = UnityEngine.Mathf.Min(minimumOfferPixels, offerPixels);
                fullMeshes &= text.cachedTextGenerator.characterCountVisible == text.RenderedText.Length;
                // Wrapped text may have any preferred width, but unwrapped text must fit the
                // width; preferred height must always fit. Both allow a 0.5 unit tolerance.
                textFits &= (text.horizontalOverflow == UnityEngine.HorizontalWrapMode.Wrap || text.preferredWidth <= rect.rect.width + 0.5f) &&
                    text.preferredHeight <= rect.rect.height + 0.5f;

                // The generator's vertices are scaled by pixelsPerUnit, so dividing by it brings
                // them into the rect's local space before the bounds test. The min and max are
                // kept only for detail.
                var vertices = text.cachedTextGenerator.verts;
                var generatedMin = new UnityEngine.Vector2(float.MaxValue, float.MaxValue);
                var generatedMax = new UnityEngine.Vector2(float.MinValue, float.MinValue);
                for (int v = 0; v < vertices.Count; v++)
                {
                    UnityEngine.Vector2 position = vertices[v].position / text.pixelsPerUnit;
                    generatedMin = UnityEngine.Vector2.Min(generatedMin, position);
                    generatedMax = UnityEngine.Vector2.Max(generatedMax, position);
                    textFits &= position.x >= rect.rect.xMin - 0.5f && position.x <= rect.rect.xMax + 0.5f &&
                        position.y >= rect.rect.yMin - 0.5f && position.y <= rect.rect.yMax + 0.5f;
                }

                // The canvasRenderer mesh is what was actually submitted for drawing. It must
                // exist, have vertices and lie within the rect. The mesh's recorded canonical
                // text, rendered text and inset must also equal the current ones, so a mesh built
                // for older text fails.
                var mesh = text.canvasRenderer.GetMesh();
                var submittedMin = new UnityEngine.Vector2(float.MaxValue, float.MaxValue);
                var submittedMax = new UnityEngine.Vector2(float.MinValue, float.MinValue);
                submittedFits &= mesh != null && mesh.vertexCount > 0;
                submittedCopiesMatch &= text.DevelopmentMeshCanonical == text.text && text.DevelopmentMeshRendered == text.RenderedText &&
                    text.DevelopmentMeshInset == text.HorizontalGeometryInset;
                if (mesh != null)
                {
                    foreach (var vertex in mesh.vertices)
                    {
                        submittedMin = UnityEngine.Vector2.Min(submittedMin, vertex);
                        submittedMax = UnityEngine.Vector2.Max(submittedMax, vertex);
                        submittedFits &= vertex.x >= rect.rect.xMin - 0.5f && vertex.x <= rect.rect.xMax + 0.5f &&
                            vertex.y >= rect.rect.yMin - 0.5f && vertex.y <= rect.rect.yMax + 0.5f;
                    }
                }
                measures.Add(string.Format("{0}:preferred={1:F2}x{2:F2}:rect={3}:generatedFull={4}/{5}:submitted={6}/{7}:vertices={8}/{9}:meshFrame={10}:inset={11:F1}:unit={12:F2}",
                    new object[] { i, text.preferredWidth, text.preferredHeight, rect.rect, generatedMin, generatedMax, submittedMin, submittedMax, vertices.Count, mesh?.vertexCount, text.DevelopmentMeshFrame, text.HorizontalGeometryInset, text.pixelsPerUnit }));

                // Card edges come from the button's own RectTransform, not from its text.
                var cardRect = DevelopmentDecisionScreenRect(buttons[i].GetComponent<UnityEngine.RectTransform>());
                passed &= cardRect.xMin >= panelRect.xMin + 2f && cardRect.xMax <= panelRect.xMax - 2f &&
                    cardRect.yMin >= panelRect.yMin + 2f && cardRect.yMax <= panelRect.yMax - 2f &&
                    title != null && titleRect.yMin >= cardRect.yMax + 8f;
                // In the blessing phase each card's bottom must be at least 8 px above the top of
                // every role-switch button. A missing or inactive role button clears
                // roleClearance.
                if (phase == "blessing")
                {
                    foreach (var roleButton in roleSwitchButtons)
                    {
                        if (roleButton == null || !roleButton.gameObject.activeInHierarchy)
                        {
                            roleClearance = false;
                            continue;
                        }
                        var roleRect = DevelopmentDecisionScreenRect(roleButton.GetComponent<UnityEngine.RectTransform>());
                        roleClearance &= cardRect.yMin >= roleRect.yMax + 8f;
                    }
                }
                // Cards are expected left to right in index order. An overlapping or out-of-order
                // pair fails this gap test.
                if (hasPreviousCard) passed &= cardRect.xMin >= previousCard.xMax + 8f;
                previousCard = cardRect;
                hasPreviousCard = true;
            }
            passed &= hasPreviousCard && minimumOfferPixels >= 11.9f && fullMeshes && textFits && submittedFits && submittedCopiesMatch && roleClearance;
            // The scale field reports the panel's local x scale, or null when there is no panel.
            detail = string.Format("frame={0} phase={1} display={2}x{3} scale={4:F3} minimumOfferPixels={5:F3} fullMeshes={6} textFits={7} submittedFits={8} submittedCopiesMatch={9} roleClearance={10} panel={11} footer={12} measures=[{13}] offerCardsOnly=True physicalInput=False fullMenuLayoutCertified=False passed={14}",
                new object[] { UnityEngine.Time.frameCount, phase, UnityEngine.Screen.width, UnityEngine.Screen.height, panel?.localScale.x, minimumOfferPixels, fullMeshes, textFits, submittedFits, submittedCopiesMatch, roleClearance, panelRect, footerRect, string.Join(" || ", measures), passed });
            return passed;
        }

        /// <summary>
        /// Projects the four world corners to screen points and returns their bounding rect, so a
        /// rotated rect yields its enclosing box. A null camera treats world positions as screen
        /// pixels, which fits overlay canvases. A null input gives an all-zero rect.
        /// </summary>
        private static UnityEngine.Rect DevelopmentDecisionScreenRect(UnityEngine.RectTransform rect)
        {
            if (rect == null) return default(UnityEngine.Rect);
            var corners = new UnityEngine.Vector3[4];
            rect.GetWorldCorners(corners);
            var min = UnityEngine.RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            var max = min;
            for (int i = 1; i < corners.Length; i++)
            {
                var point = UnityEngine.RectTransformUtility.WorldToScreenPoint(null, corners[i]);
                min = UnityEngine.Vector2.Min(min, point);
                max = UnityEngine.Vector2.Max(max, point);
            }
            return UnityEngine.Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// True when the blessing panel is visible and each offer's label has the Korean name of
        /// its blessing and the fixed Korean stack marker, and lacks "STACK". Only as many offers
        /// as there are text slots are checked, and an empty array returns true.
        /// </summary>
        public bool DevelopmentBlessingLabelsKorean(BlessingDefinition[] offers)
        {
            if (!DevelopmentBlessingPanelVisible || offers == null) return false;
            for (int i = 0; i < offers.Length && i < upgradeTexts.Length; i++)
            {
                string label = upgradeTexts[i]?.text;
                if (offers[i] == null || string.IsNullOrEmpty(label) ||
                    !label.Contains(BlessingCatalog.KoreanName(offers[i].Id)) || !label.Contains("중첩") ||
                    label.Contains("STACK"))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The index matches the integer value of a HeroRoleId, because CreateRoleSwitchButton
        /// stores each button at (int)id.
        /// </summary>
        public int DevelopmentSelectedRoleSwitchIndex
        {
            get
            {
                for (int i = 0; i < roleSwitchButtons.Length; i++)
                    if (roleSwitchButtons[i] != null && roleSwitchButtons[i].gameObject.activeInHierarchy &&
                        UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject == roleSwitchButtons[i].gameObject)
                        return i;
                return -1;
            }
        }

        /// <summary>
        /// Places a 210 px wide card under upgradePanel, anchored top-center at position; it is 220
        /// px tall on mobile and 260 px elsewhere. The label and button are stored at index, so
        /// both arrays must be longer than index.
        /// </summary>
        private UnityEngine.UI.Button CreateBlessingButton(int index, UnityEngine.Vector2 position)
        {
            UnityEngine.UI.Text label;
            var button = CreateButton(string.Format("Blessing {0}", index + 1), upgradePanel, new UnityEngine.Color(0.16f, 0.3f, 0.38f, 0.96f), out label);
            SetAnchored(button.GetComponent<UnityEngine.RectTransform>(), new UnityEngine.Vector2(0.5f, 1f), position,
                new UnityEngine.Vector2(210f, UnityEngine.Application.isMobilePlatform ? 220f : 260f), new UnityEngine.Vector2(0.5f, 1f));
            label.fontSize = 18;
            label.lineSpacing = 1.1f;
            // Mobile skips the inset entirely. Elsewhere a LocalizedUiText label gets a 6 px
            // horizontal geometry inset, which becomes 0 only under ManualPlayReview with the
            // command-line switch present.
            var localized = UnityEngine.Application.isMobilePlatform ? null : label as LocalizedUiText;
            if (!(localized is null))
            {
                localized.HorizontalGeometryInset = 6f;
                if (DevelopmentStorageScope.ManualPlayReview &&
                    Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDisableBlessingGeometryGuard") >= 0)
                    localized.HorizontalGeometryInset = 0f;
            }
            upgradeTexts[index] = label;
            blessingButtons[index] = button;
            // The lambda captures this call's index, so each card passes its own offer slot. With
            // no game the click does nothing.
            button.onClick.AddListener(() => game?.ChooseBlessing(index));
            return button;
        }

        /// <summary>
        /// Puts a 112x42 button at x along the panel's bottom-left, 18 px up, tinted 25% of the way
        /// from dark blue toward the hero's accent color. Its click forwards the role id to
        /// SelectHero.
        /// </summary>
        private void CreateRoleSwitchButton(HeroRoleId id, float x)
        {
            var definition = HeroRoleCatalog.Get(id);
            UnityEngine.UI.Text label;
            var button = CreateButton("Switch " + definition.DisplayName, upgradePanel,
                UnityEngine.Color.Lerp(new UnityEngine.Color(0.08f, 0.1f, 0.16f), definition.AccentColor, 0.25f), out label);
            SetAnchored(button.GetComponent<UnityEngine.RectTransform>(), UnityEngine.Vector2.zero, new UnityEngine.Vector2(x, 18f), new UnityEngine.Vector2(112f, 42f), UnityEngine.Vector2.zero);
            label.text = definition.DisplayName;
            roleSwitchButtons[(int)id] = button;
            button.onClick.AddListener(() => game?.SelectHero(id, 0f, 0.5f));
        }
    }
}
