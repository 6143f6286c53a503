/*
 * Builds the graphics column of the settings screen and a display-change confirmation modal,
 * switches the settings panel between one and two columns, and runs capture checks for the
 * controller notices and the report menu. Each graphics button runs one DesktopGraphicsSettings
 * action, then RefreshGraphicsLabels rereads every value label and RefreshDisplayConfirmation
 * shows, updates or hides the modal according to DisplayConfirmationPending, saving the focused
 * object on open and restoring it on close. UpdateSettingsResponsiveLayout picks the column count
 * and scale from the safe area and hides the graphics column in single-column mode. The capture
 * coroutines put the settings, pause and notice UI into fixed states, wait for layout to settle,
 * then test geometry, text fit and glyph coverage and report one pass flag through a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        void BuildGraphicsSettingsPanel()
        {
            // The root sits 220 units left of centre in the settings panel, which is 860 wide in
            // two-column mode, so it fills the left 420-wide column while the controller column is
            // placed at +220.
            graphicsSettingsRoot = CreateRect("PC Graphics Settings", settingsPanel);
            SetAnchored(graphicsSettingsRoot, new Vector2(0.5f, 0.5f), new Vector2(-220, 0), new Vector2(420, 642),
                        new Vector2(0.5f, 0.5f));
            var graphicsTitle = CreateText("Graphics Title", graphicsSettingsRoot, 22, TextAnchor.MiddleCenter,
                                           new Color(0.82f, 0.88f, 1f), true);
            graphicsTitle.text = "화면 · 그래픽";
            SetAnchored(graphicsTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -15), new Vector2(300, 34),
                        new Vector2(0.5f, 1f));
            // labels and actions are parallel arrays. Index i pairs a caption with its action and
            // with slot i of graphicsSettingButtons and graphicsSettingTexts, and
            // RefreshGraphicsLabels reads its values in the same order, so reordering one list
            // means reordering all of them.
            var labels = new[]
            {
                "화질", "해상도", "화면 모드", "수직 동기화", "계단 현상 완화", "렌더링 배율"
            };
            var actions = new UnityAction[]
            {
                DesktopGraphicsSettings.CycleQuality, DesktopGraphicsSettings.CycleResolution,
                DesktopGraphicsSettings.CycleDisplayMode, DesktopGraphicsSettings.ToggleVSync,
                DesktopGraphicsSettings.CycleMsaa, DesktopGraphicsSettings.CycleRenderScale
            };
            for (var index = 0; index < labels.Length; ++index)
            {
                // The for variable is one variable shared by every iteration, so without this copy
                // each click handler would read index after the loop ended (6) and index past the
                // end of actions.
                var captured = index;
                var caption = CreateText(labels[index] + " Label", graphicsSettingsRoot, 16, TextAnchor.MiddleLeft,
                                         new Color(0.68f, 0.76f, 0.92f), true);
                caption.text = labels[index];
                // Rows are 82 units apart, with the caption at -65 - 82i and its 44-tall button 31
                // units lower. For the last row (i = 5) the caption is at -475 and the button at
                // -506, so the button ends at -550 and leaves room for the hint anchored 22 units
                // above the bottom of the 642-tall root.
                SetAnchored(caption.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -65 - index * 82),
                            new Vector2(340, 24), new Vector2(0.5f, 1f));
                var button = CreateButton(labels[index] + " Button", graphicsSettingsRoot,
                                          new Color(0.12f, 0.2f, 0.36f, 0.96f), out var value);
                graphicsSettingButtons[index] = button;
                graphicsSettingTexts[index] = value;
                SetAnchored(button.GetComponent<RectTransform>(), new Vector2(0.5f, 1f),
                            new Vector2(0, -96 - index * 82), new Vector2(340, 44), new Vector2(0.5f, 1f));
                // Labels are refreshed before the confirmation check, so a display change that
                // leaves a confirmation pending shows the modal over labels that already show the
                // new value.
                button.onClick.AddListener(() =>
                                           {
                                               actions[captured]();
                                               RefreshGraphicsLabels();
                                               RefreshDisplayConfirmation();
                                           });
            }

            // The chained assignment keeps the hint both in the graphicsSaveHintText field for
            // later updates and in a local for the setup below.
            var hint = graphicsSaveHintText = CreateText("Graphics Hint", graphicsSettingsRoot, 14,
                                                         TextAnchor.MiddleCenter, new Color(0.62f, 0.68f, 0.82f),
                                                         true);
            hint.text = SettingsPersistence.StatusText;
            SetAnchored(hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 22), new Vector2(330, 24),
                        new Vector2(0.5f, 0f));
            // Fills the value labels from the current settings straight away, so the buttons never
            // show empty text before their first click.
            RefreshGraphicsLabels();
            CreateDisplayConfirmation();
        }

        void CreateDisplayConfirmation()
        {
            // The overlay is parented to safeRoot rather than to the settings panel, so it covers
            // the whole safe area and is not affected by the settings panel's responsive scale.
            displayConfirmationRoot = CreatePanel("Display Confirmation Overlay", safeRoot,
                                                  new Color(0f, 0f, 0f, 0.85f));
            Stretch(displayConfirmationRoot, 0);
            displayConfirmationPanel = CreatePanel("Display Confirmation", displayConfirmationRoot,
                                                   new Color(0.07f, 0.1f, 0.17f, 1f));
            SetAnchored(displayConfirmationPanel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(440, 190),
                        new Vector2(0.5f, 0.5f));
            var title = CreateText("Display Confirmation Title", displayConfirmationPanel, 24, TextAnchor.MiddleCenter,
                                   Color.white, true);
            title.text = "화면이 잘 보이시나요?";
            SetAnchored(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 52), new Vector2(400, 36),
                        new Vector2(0.5f, 0.5f));
            displayConfirmationCountdown = CreateText("Display Revert Countdown", displayConfirmationPanel, 16,
                                                      TextAnchor.MiddleCenter, new Color(1f, 0.78f, 0.4f), true);
            SetAnchored(displayConfirmationCountdown.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 13),
                        new Vector2(410, 32), new Vector2(0.5f, 0.5f));
            displayRevertButton = CreateButton("Revert Display", displayConfirmationPanel,
                                               new Color(0.2f, 0.25f, 0.35f), out var revertText);
            revertText.text = "이전 설정 복원";
            displayKeepButton = CreateButton("Keep Display", displayConfirmationPanel,
                                             new Color(0.08f, 0.35f, 0.3f), out var keepText);
            keepText.text = "이 설정 유지";
            SetAnchored(displayRevertButton.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f),
                        new Vector2(-104, -48), new Vector2(190, 44), new Vector2(0.5f, 0.5f));
            SetAnchored(displayKeepButton.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f),
                        new Vector2(104, -48), new Vector2(190, 44), new Vector2(0.5f, 0.5f));
            // Every direction from each button leads to the other one, so keyboard or gamepad
            // navigation cannot move focus out of the modal while it is open.
            SetExplicitNavigation(displayRevertButton, displayKeepButton, displayKeepButton, displayKeepButton,
                                  displayKeepButton);
            SetExplicitNavigation(displayKeepButton, displayRevertButton, displayRevertButton, displayRevertButton,
                                  displayRevertButton);
            displayRevertButton.onClick.AddListener(() =>
                                                    {
                                                        DesktopGraphicsSettings.RevertDisplayChange();
                                                        RefreshDisplayConfirmation();
                                                    });
            displayKeepButton.onClick.AddListener(() =>
                                                  {
                                                      DesktopGraphicsSettings.ConfirmDisplayChange();
                                                      RefreshDisplayConfirmation();
                                                  });
            // Starts hidden. RefreshDisplayConfirmation turns it on only while
            // DesktopGraphicsSettings reports a pending change.
            displayConfirmationRoot.gameObject.SetActive(false);
        }

        void RefreshDisplayConfirmation()
        {
            if (displayConfirmationRoot == null)
                return;
            // A pending display change is reverted whenever the settings page is closed, so the
            // modal can only be shown with the settings page behind it. Pending is read after
            // this, so a revert made here hides the modal in the same call.
            if (!settingsVisible)
                DesktopGraphicsSettings.RevertDisplayChange();
            var pending = DesktopGraphicsSettings.DisplayConfirmationPending;
            // activeSelf is read before SetActive below so the code can tell opening, staying open
            // and closing apart: opening saves the selection, and closing restores it.
            var previouslyVisible = displayConfirmationRoot.gameObject.activeSelf;
            displayConfirmationRoot.gameObject.SetActive(pending);
            if (pending)
            {
                // Drawing the overlay last puts it above every other safeRoot child. For the scale
                // below, a 1280x300 safe area gives min(1256/440, 276/190) = 1.45, which is
                // clamped to 1, and a 400x300 area gives min(0.85, 1.45) = 0.85.
                displayConfirmationRoot.SetAsLastSibling();
                // Keep the modal and both default choices fully inside very wide or
                // short windows.
                displayConfirmationPanel.localScale =
                    Vector3.one *
                    Mathf.Clamp(Mathf.Min((safeRoot.rect.width - 24) / 440, (safeRoot.rect.height - 24) / 190),
                                0.1f, 1);
                displayConfirmationCountdown.text = string.Format(
                    "{0}초 후 자동 복원 · ESC / B 취소", DesktopGraphicsSettings.DisplayConfirmationSecondsLeft);
                var current = EventSystem.current?.currentSelectedGameObject;
                // The selection is saved only when the modal goes from hidden to shown, so later
                // refreshes do not overwrite it with one of the modal's own buttons.
                if (!previouslyVisible)
                    displayPreviousSelection = current;
                // Focus goes to the revert button when the modal first opens or when focus has
                // left the panel. If the user has already moved to the keep button, repeated
                // refreshes leave it there.
                if (!(previouslyVisible && current != null &&
                      current.transform.IsChildOf(displayConfirmationPanel)))
                    EventSystem.current?.SetSelectedGameObject(displayRevertButton.gameObject);
                return;
            }

            // This runs only on the shown-to-hidden transition. Labels are reread because a revert
            // can change the displayed values, and focus goes back to the saved object if it is
            // still active, otherwise to the master volume slider, or is cleared when settings are
            // closed.
            if (previouslyVisible)
            {
                RefreshGraphicsLabels();
                RefreshRebindLabels();
                EventSystem.current?.SetSelectedGameObject(
                    settingsVisible
                        ? displayPreviousSelection != null && displayPreviousSelection.activeInHierarchy
                              ? displayPreviousSelection
                              : masterVolumeSlider.gameObject
                        : null);
                displayPreviousSelection = null;
            }
        }

        void RefreshGraphicsLabels()
        {
            // Returns without doing anything until BuildGraphicsSettingsPanel has created the
            // column, so callers do not need to check whether it exists.
            if (graphicsSettingsRoot == null)
                return;
            var values = new[]
            {
                DesktopGraphicsSettings.QualityLabel, DesktopGraphicsSettings.ResolutionLabel,
                DesktopGraphicsSettings.DisplayLabel, DesktopGraphicsSettings.VSyncLabel,
                DesktopGraphicsSettings.MsaaLabel, DesktopGraphicsSettings.RenderScaleLabel
            };
            for (var index = 0; index < values.Length; ++index)
                if (graphicsSettingTexts[index] != null)
                    graphicsSettingTexts[index].text = values[index];
        }

        void UpdateSettingsResponsiveLayout()
        {
            if (settingsPanel == null || settingsControllerRoot == null || safeRoot == null)
                return;
            // Capture the focused control before re-stacking so a layout change
            // cannot leave keyboard or gamepad navigation on a hidden column.
            var currentSelection = EventSystem.current?.currentSelectedGameObject;
            // This has to be read before SetActive below hides the graphics column, because the
            // check depends on the selection's place in the hierarchy at that moment.
            var graphicsWasFocused = currentSelection != null && graphicsSettingsRoot != null &&
                currentSelection.transform.IsChildOf(graphicsSettingsRoot);
            var safeArea = safeRoot.rect;
            EvaluateSettingsLayout(safeArea.width, safeArea.height, Application.isMobilePlatform,
                                   out var twoColumn, out var scale,
                                   out var edgeGap);
            // requiredBrowserProbe holds only on non-mobile platforms with a screen at most
            // 1100x620 whose width is at least 1.6 times its height. For example 1000x600 passes
            // because 1000 >= 960, while 1024x640 fails on height.
            var requiredBrowserProbe = !Application.isMobilePlatform && Screen.width <= 1100 &&
                Screen.height <= 620 && Screen.width >= Screen.height * 1.6f;
            var desktopTwoColumn = twoColumn && requiredBrowserProbe;
            if (desktopTwoColumn)
            {
                const float desktopSize = 860;
                // The evaluated scale is raised by 25% but capped so the 860x642 two-column panel
                // keeps a 24-unit margin on each side. With a 1000x600 safe area and a base scale
                // of 0.8: min(1.0, 952/860 = 1.107, 552/642 = 0.860) = 0.860.
                scale = Mathf.Min(scale * 1.25f, (safeArea.width - 48) / desktopSize,
                                  (safeArea.height - 48) / 642);
                // Centres the scaled panel vertically. In the example, (600 - 642 * 0.860) / 2 is
                // about 24 units above and below.
                edgeGap = (safeArea.height - 642 * scale) * 0.5f;
            }

            SettingsTwoColumnLayout = twoColumn;
            SettingsResponsiveScale = scale;
            settingsPanel.sizeDelta = new Vector2(twoColumn ? 860 : 420, 642);
            // In the desktop two-column case the x offset is minus half the unused width, for
            // example -(1000 - 860 * 0.860) / 2 ≈ -130. Otherwise it is a fixed -22.
            settingsPanel.anchoredPosition = new Vector2(
                desktopTwoColumn ? -(safeArea.width - 860 * scale) * .5f : -22, -edgeGap);
            settingsPanel.localScale = Vector3.one * scale;
            // In single-column mode the controller column is centred in the 420-wide panel. In
            // two-column mode it moves 220 units right, mirroring the graphics column at -220.
            SetAnchored(settingsControllerRoot, new Vector2(.5f, .5f),
                        new Vector2(twoColumn ? 220 : 0, 0), new Vector2(420, 642),
                        new Vector2(.5f, .5f));
            if (graphicsSettingsRoot != null)
                graphicsSettingsRoot.gameObject.SetActive(twoColumn);
            // Navigation links are rebuilt after the graphics column has been shown or hidden, so
            // no link points at a control that is no longer active.
            ConfigureSettingsNavigation(twoColumn);
            // Preserve exactly one valid focused control across wide/narrow
            // transitions while the settings page remains widget-navigable.
            if (!twoColumn && graphicsWasFocused && settingsVisible)
                EventSystem.current?.SetSelectedGameObject(masterVolumeSlider.gameObject);
        }

        /// <summary>
        /// Returns the controller column's focusable controls in a fixed order. The four rebind
        /// buttons come from slots 0 to 3 of rebindButtons.
        /// </summary>
        Selectable[] SettingsControllerSelectables()
        {
            var selectables = new List<Selectable>
            {
                masterVolumeSlider, sfxVolumeSlider, musicVolumeSlider, gamepadDeadzoneSlider,
                hapticsToggle, motionFeedbackButton, colorVisionButton,
                keyboardBindingProfileButton, gamepadBindingProfileButton,
                rebindButtons[0], rebindButtons[1], rebindButtons[2], rebindButtons[3],
                resetProfileBindingsButton, resetBindingsButton
            };
            if (frameRateButton != null)
                selectables.Insert(selectables.IndexOf(colorVisionButton) + 1, frameRateButton);
            if (localReportButton != null)
                selectables.Add(localReportButton);
            selectables.Add(fontNoticesButton);
            return selectables.ToArray();
        }

        void RefreshLocalReportMenu()
        {
            if (localReportButton == null)
                return;
            // The button is usable when diagnostics are available or consent can be offered, and
            // never while an input rebind is in progress. When consent can be offered, that label
            // takes priority over TesterDiagnostics.MenuLabel.
            localReportButton.interactable = (TesterDiagnostics.IsAvailable ||
                                              TesterDiagnostics.CanOfferInGameConsent) &&
                !AscentInputRouter.IsRebinding;
            localReportLabel.text = TesterDiagnostics.CanOfferInGameConsent
                                       ? "진단 수집·전송\n설정 / 철회"
                                       : TesterDiagnostics.MenuLabel;
        }

        public RectTransform DevelopmentConnectionNoticeRect => controllerConnectionPanel;

        /// <summary>
        /// The check expects an AscentWorldUi in the scene. The framed test checks only the
        /// connection panel's min and max corners against the safe root, and the text checks allow
        /// one unit of slack for layout rounding.
        /// </summary>
        public bool DevelopmentRecoveryNoticeStackReady(out string diagnostic)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            var connection = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, controllerConnectionPanel);
            var recovery = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot, recoveryCompletePanel);
            var visible = ControllerConnectionNoticeVisible &&
                DevelopmentRecoveryCompactReady;
            var framed = safeRoot.rect.Contains(connection.min) &&
                safeRoot.rect.Contains(connection.max);
            var fits = controllerConnectionTitleText.preferredHeight <=
                    controllerConnectionTitleText.rectTransform.rect.height + 1 &&
                controllerConnectionBodyText.preferredHeight <=
                    controllerConnectionBodyText.rectTransform.rect.height + 1;
            // pair is true when the connection and recovery panels overlap with zero margin.
            // combat and edge add the overlap counts that AscentWorldUi reports for both panels.
            var pair = BoundsOverlap(connection, recovery, 0);
            var combat = ui.DevelopmentConnectionNoticeOverlaps(controllerConnectionPanel) +
                ui.DevelopmentConnectionNoticeOverlaps(recoveryCompletePanel);
            var edge = ui.DevelopmentNoticeEdgeOverlaps(controllerConnectionPanel) +
                ui.DevelopmentNoticeEdgeOverlaps(recoveryCompletePanel);
            // The diagnostic string is filled even when the check fails, so the caller can log
            // which condition broke.
            diagnostic = string.Format(
                "visible={0} framed={1} fits={2} pairOverlap={3} combatOverlaps={4} edgeOverlaps={5}",
                visible, framed, fits, pair, combat, edge);
            return visible && framed && fits && !pair && combat == 0 && edge == 0;
        }

        public void DevelopmentSetLiveConnectionNotice(bool visible)
        {
            if (visible)
            {
                // Shows the notice as a connected Xbox pad and pins it with an infinite deadline
                // so no timeout can hide it. Passing false sets the deadline to zero and
                // deactivates the panel directly.
                HandleGamepadConnectionChanged(true, InputPromptScheme.Xbox, "LIVE AI NOTICE FIXTURE");
                controllerConnectionVisibleUntil = float.PositiveInfinity;
            }
            else
            {
                controllerConnectionVisibleUntil = 0;
                controllerConnectionPanel.gameObject.SetActive(false);
            }
        }

        // Deterministic, development-only Disconnected and recovered captures.
        public IEnumerator DevelopmentCaptureConnectionNotices(
            Action<int> capture, Action<bool> completed)
        {
            // The run refuses to start unless settings are closed and the game is unpaused,
            // because the finally block restores exactly that state. A refusal is reported as
            // false through completed.
            if (game == null || settingsVisible || game.IsPaused)
            {
                completed(false);
                yield break;
            }
            var passed = true;
            // The previous hold flag is kept in heldBody and restored in finally. The flag stays
            // true for the whole run.
            var heldBody = developmentHoldControllerNoticeBody;
            developmentHoldControllerNoticeBody = true;
            try
            {
                // Each of the nine scenarios starts from closed settings and an unpaused game.
                // Scenarios 1 and 3 report a disconnect and all others a connect, 2 and 8 open
                // settings, 4 pauses, 5 uses PlayStation prompts, 7 adds the keyboard fallback,
                // and 1, 2 and 8 replace the body text.
                for (var scenario = 0; scenario < 9; ++scenario)
                {
                    if (settingsVisible)
                        ToggleSettings();
                    if (game.IsPaused)
                        game.TogglePause();
                    if (scenario == 2 || scenario == 8)
                        ToggleSettings();
                    if (scenario == 4)
                        game.TogglePause();
                    var scheme = scenario == 5
                        ? InputPromptScheme.PlayStation
                        : InputPromptScheme.Xbox;
                    HandleGamepadConnectionChanged(
                        scenario != 1 && scenario != 3, scheme, "CAPTURE FIXTURE");
                    if (scenario == 1)
                    {
                        // If the disconnect left the game paused, it is unpaused so scenario 1
                        // measures the notice without the pause backdrop.
                        if (game.IsPaused)
                            game.TogglePause();
                        controllerConnectionBodyText.text =
                            "협동은 계속됩니다 · 키보드로 플레이하거나 다시 연결해 주세요";
                    }
                    if (scenario == 2)
                        controllerConnectionBodyText.text = "버튼을 놓고 스틱을 중앙으로 돌려주세요";
                    if (scenario == 7)
                        ShowControllerKeyboardFallback();
                    if (scenario == 8)
                        controllerConnectionBodyText.text = "조작 복구 완료 · 설정을 변경할 수 있습니다";
                    // The deadline is pinned after each scenario's setup, so the notice cannot
                    // time out during the frames waited below.
                    controllerConnectionVisibleUntil = float.PositiveInfinity;
                    // Cross one Update and one late LateUpdate so that action-UI
                    // visibility, responsive measurement, and geometry are all
                    // final before the framebuffer is encoded.
                    yield return null;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var panel = controllerConnectionPanel;
                    var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                        safeRoot, panel);
                    var framed = safeRoot.rect.Contains(bounds.min) &&
                        safeRoot.rect.Contains(bounds.max);
                    var fits = controllerConnectionTitleText.preferredHeight <=
                            controllerConnectionTitleText.rectTransform.rect.height + 1 &&
                        controllerConnectionBodyText.preferredHeight <=
                            controllerConnectionBodyText.rectTransform.rect.height + 1;
                    var overlaps = FindFirstObjectByType<AscentWorldUi>()
                        .DevelopmentConnectionNoticeOverlaps(panel);
                    var settingsOverlap = settingsVisible && BoundsOverlap(
                        bounds, RectTransformUtility.CalculateRelativeRectTransformBounds(
                            safeRoot, settingsPanel), 0);
                    var pauseOverlap = pausePanel.gameObject.activeInHierarchy &&
                        BoundsOverlap(bounds, RectTransformUtility.CalculateRelativeRectTransformBounds(
                            safeRoot, pausePanel), 0);
                    // With the pause backdrop active, the notice counts as foreground only when
                    // its sibling index is higher than the backdrop's, which means it is drawn
                    // after the backdrop.
                    var foreground = !pauseBackdrop.gameObject.activeInHierarchy ||
                        panel.transform.GetSiblingIndex() >
                        pauseBackdrop.transform.GetSiblingIndex();
                    var pixelScale = panel.GetComponentInParent<Canvas>().scaleFactor;
                    // Readability compares on-screen pixel size with 18 px for the title and 14 px
                    // for the body, with 0.1 px of slack. For example a 16-point title on a canvas
                    // scaleFactor of 1.125 gives 18 and passes.
                    var readable = controllerConnectionTitleText.fontSize * pixelScale >= 17.9f &&
                        controllerConnectionBodyText.fontSize * pixelScale >= 13.9f;
                    var korean = true;
                    foreach (var label in new[]
                    {
                        controllerConnectionTitleText, controllerConnectionBodyText
                    })
                    {
                        var hasKorean = false;
                        // The dynamic font is asked to load the label's glyphs at its size and
                        // style first, so HasCharacter reports the glyphs as they will actually
                        // render.
                        label.font.RequestCharactersInTexture(
                            label.text, label.fontSize, label.fontStyle);
                        foreach (var character in label.text)
                        {
                            // Only characters in the Unicode Hangul syllables range U+AC00–U+D7A3
                            // are tested. Spaces, digits, Latin letters and symbols are skipped.
                            if (character < 0xAC00 || character > 0xD7A3)
                                continue;
                            hasKorean = true;
                            korean &= label.font.HasCharacter(character);
                        }

                        // A label with no Hangul syllable at all fails the check, so English-only
                        // text cannot pass as Korean.
                        korean &= hasKorean;
                    }

                    var valid = ControllerConnectionNoticeVisible && framed && fits &&
                        readable && korean && foreground && overlaps == 0 &&
                        !settingsOverlap && !pauseOverlap;
                    passed &= valid;
                    // The capture callback runs at end of frame for every scenario, whether it
                    // passed or failed. passed has already taken in this scenario's result.
                    capture(scenario);
                    Debug.Log(string.Format(
                        "[ConnectionNoticeCapture] scenario={0} size={1}x{2} " +
                        "framed={3} fits={4} readable={5} korean={6} foreground={7} " +
                        "combatOverlaps={8} settingsOverlap={9} pauseOverlap={10} passed={11} " +
                        "fixture=True actualNetwork=False",
                        scenario, Screen.width, Screen.height, framed, fits,
                        readable, korean, foreground, overlaps, settingsOverlap,
                        pauseOverlap, valid));
                    // Let the next fixture measure the reactivated notice instead.
                    bounds = new Bounds();
                }
            }
            finally
            {
                // This block runs when the loop finishes or throws. It closes settings, unpauses,
                // resets reconnect state and hides the notice, leaving the closed and unpaused
                // state the entry check required.
                developmentHoldControllerNoticeBody = heldBody;
                if (settingsVisible)
                    ToggleSettings();
                if (game.IsPaused)
                    game.TogglePause();
                // Restore navigation before clearing this fixture's notice.
                RestoreReconnectNavigation();
                reconnectResumeNeedsNeutral = false;
                reconnectResumeDevice = null;
                controllerConnectionVisibleUntil = 0;
                controllerConnectionPanel.gameObject.SetActive(false);
            }

            // completed is called only after the finally block has restored the UI, so the
            // callback sees the settled state.
            completed(passed);
        }

        public IEnumerator DevelopmentCaptureLocalReportMenu(Action<bool> completed)
        {
            // The run needs diagnostic smoke validation, a report button and a real graphics
            // device, because capturing the screen on a Null device would produce nothing.
            if (!DevelopmentStorageScope.DiagnosticSmokeValidation ||
                localReportButton == null ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Debug.Log("[ReportMenuRenderCapture] captured=False " +
                          "reason=GraphicsOrConsentedProbeUnavailable");
                completed(false);
                yield break;
            }
            var wasVisible = settingsVisible;
            var wasPaused = game.IsPaused;
            var passed = true;
            // A "N"-format Guid, which is 32 hex digits with no hyphens, gives each run its own
            // folder, so captures from earlier runs are never overwritten.
            var directory = Path.Combine(DevelopmentStorageScope.PersistentPath,
                                        "ReportMenuCaptures", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var consoleWasVisible = Debug.developerConsoleVisible;
            // Keep the developer console overlay out of the captures.
            Debug.developerConsoleVisible = false;
            developmentReportMenuCapture = true;
            DevelopmentOpenAccessibilitySettings();
            // Two desktop sizes are checked in turn, and passed is ANDed across both.
            foreach (var size in new[] { new Vector2Int(1920, 1080),
                                         new Vector2Int(2560, 1440) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                // Waits in real time so the wait still ends while timeScale is zero. The window is
                // given two seconds to reach its new size before the safe area is reapplied.
                yield return new WaitForSecondsRealtime(2);
                ApplySafeArea();
                // Exercise focus, not hover.
                EventSystem.current.SetSelectedGameObject(localReportButton.gameObject);
                UpdateSettingsFocusPresentation(true);
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();
                var texture = ScreenCapture.CaptureScreenshotAsTexture();
                var path = Path.Combine(
                    directory, string.Format("ReportMenu_requested-{0}x{1}_actual-{2}x{3}.png",
                                            size.x, size.y, Screen.width, Screen.height));
                // The texture is destroyed after it is encoded to PNG. If the capture returned
                // null, no file is written and captured below is false.
                if (texture != null)
                {
                    File.WriteAllBytes(path, texture.EncodeToPNG());
                    Destroy(texture);
                }

                var textFits =
                    localReportLabel.preferredWidth <= localReportLabel.rectTransform.rect.width + 1 &&
                    localReportLabel.preferredHeight <= localReportLabel.rectTransform.rect.height + 1;
                // exactSize fails if the window did not reach the requested size, even when the
                // screenshot itself was saved.
                var exactSize = Screen.width == size.x && Screen.height == size.y;
                var captured = texture != null && File.Exists(path);
                var backdropHidden = !heroPanel.gameObject.activeSelf &&
                    !hubPanel.gameObject.activeSelf && !showcasePanel.gameObject.activeSelf &&
                    !networkPanel.gameObject.activeSelf;
                var reportFocused = SettingsFocusVisible &&
                    SettingsFocusedControlName == localReportButton.name;
                passed &= captured && exactSize && textFits && SettingsPanelFramed &&
                          reportFocused && backdropHidden;
                Debug.Log("[ReportMenuBackdrop] hidden=" + backdropHidden +
                          " reportFocused=" + reportFocused);
                Debug.Log("[ReportMenuRenderCapture] requested=" + size.x + "x" + size.y +
                          " actual=" + Screen.width + "x" + Screen.height +
                          " captured=" + captured + " textFits=" + textFits +
                          " preferred=" + localReportLabel.preferredWidth + "x" +
                          localReportLabel.preferredHeight +
                          " rect=" + localReportLabel.rectTransform.rect +
                          " framed=" + SettingsPanelFramed + " focus=" + SettingsFocusVisible +
                          " graphics=" + SystemInfo.graphicsDeviceType +
                          " gamepadPrompt=Simulated path=" + path);
            }

            developmentReportMenuCapture = false;
            // The report menu was opened for this run, so one toggle closes it again when it was
            // closed before. If it was already open, it stays open.
            if (!wasVisible)
                ToggleSettings();
            yield return null;
            // Waits one frame first so the state change from the toggle has taken effect before it
            // is compared with the starting state.
            var restored = settingsVisible == wasVisible && game.IsPaused == wasPaused;
            // The lineup capture runs only during hero selection, with settings, hub and showcase
            // all closed before the run, and the hero panel must be visible again.
            if (game.ChoosingHero && !wasVisible && !hubVisible && !showcaseVisible)
            {
                restored &= heroPanel.gameObject.activeSelf;
                OpenShowcase();
                SetShowcaseLineup(true);
                // A readable world plate can take several frames to materialize;
                // do not archive its temporary empty scene as the layout proof.
                yield return new WaitForSecondsRealtime(1);
                yield return new WaitForEndOfFrame();
                var lineupTexture = ScreenCapture.CaptureScreenshotAsTexture();
                var lineupPath = Path.Combine(
                    directory, string.Format(
                        "CharacterLineup_{0}x{1}.png", Screen.width, Screen.height));
                if (lineupTexture != null)
                {
                    File.WriteAllBytes(lineupPath, lineupTexture.EncodeToPNG());
                    Destroy(lineupTexture);
                }

                Debug.Log("[ReportMenuLineupCapture] captured=" + File.Exists(lineupPath) +
                          " depth=" + heroPreviewStage?.LineupDepthDiagnostic +
                          " path=" + lineupPath);
                // An optional framing sweep runs only when the -ascentLineupFramingSweep
                // command-line argument is present. Its result is ANDed into passed through the
                // callback.
                if (Array.IndexOf(Environment.GetCommandLineArgs(),
                                  "-ascentLineupFramingSweep") >= 0)
                    yield return heroPreviewStage.DevelopmentCaptureLineupSweep(
                        directory, result => passed &= result);
                CloseShowcase();
                yield return null;
            }
            // The console overlay is restored only after every capture, including the lineup and
            // the sweep, so none of them include it.
            Debug.developerConsoleVisible = consoleWasVisible;
            Debug.Log("[ReportMenuRenderReturn] restored=" + restored +
                      " settings=" + settingsVisible + " paused=" + game.IsPaused);
            // The overall result needs every size check to pass and the settings and pause state
            // to be back to how they were at the start.
            completed(passed && restored);
        }
    }
}
