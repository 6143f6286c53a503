/*
 * Wires explicit controller navigation between the settings panel's sliders, toggles and buttons,
 * checks that wiring, and draws a pulsing outline around the focused settings control. Slider and
 * toggle changes go to audio volume, stick deadzone and haptics, and each one shows a short
 * preview message. ConfigureSettingsNavigation builds the links for a single-column or two-column
 * layout, and ValidateSettingsNavigation spot-checks them. The development probes switch layouts,
 * walk the link graph breadth-first and send synthetic move and submit events through the
 * EventSystem. Afterwards they put back the previous layout, selection, label text and panel
 * visibility. UpdateSettingsFocusPresentation keeps the focus-transition and
 * input-scheme-transition counters that the probes read before and after their steps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when every check passes. Without consent, the report button and
        /// diagnostics must be absent and saving must report None. With consent, the probe opens
        /// settings and checks that the backdrop panels are hidden, that the navigation graph is
        /// complete, and that the button fits in the frame without overlapping the master volume
        /// slider. Each label sample must fit. Moving up from master volume must reach the button,
        /// submit must produce the saved label, and moving down must return to master volume.
        /// </summary>
        public bool DevelopmentProbeLocalReportMenu(bool consented)
        {
            // Because && short-circuits, SaveLocalReport runs only when there is no button and
            // diagnostics are unavailable.
            if (!consented) return localReportButton == null && !TesterDiagnostics.IsAvailable &&
                TesterDiagnostics.SaveLocalReport() == ManualReportResult.None;
            if (localReportButton == null || EventSystem.current == null) return false;
            bool wasOpen = settingsVisible;
            // The backdrop panels are read after the settings view opens, so backdropHidden
            // describes the opened state.
            DevelopmentOpenAccessibilitySettings();
            bool backdropHidden = !heroPanel.gameObject.activeSelf && !hubPanel.gameObject.activeSelf &&
                                  !showcasePanel.gameObject.activeSelf && !networkPanel.gameObject.activeSelf;
            // Forces a layout pass so the rects and bounds measured below reflect the panel that
            // was just opened.
            Canvas.ForceUpdateCanvases();
            // The profile probe reconfigures both layouts and restores the current one. The
            // breadth-first count from master volume must then equal the expected number of
            // selectables, so any control with no link reaching it fails.
            bool reached = DevelopmentProbeSettingsNavigationProfiles() && SettingsNavigationReady &&
                           DevelopmentReachableSettingsNavigationCount() == SettingsNavigationSelectableCount;
            // Both bounds are taken relative to settingsControllerRoot, so they can be compared
            // with each other and with that root's rect.
            Bounds buttonBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(settingsControllerRoot, localReportButton.transform);
            Bounds sliderBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(settingsControllerRoot, masterVolumeSlider.transform);
            // Both the min and max corners of the button must lie inside the root rect. A button
            // that sticks out on any side fails even if its centre is inside.
            bool frameContainsControl = SettingsPanelFramed && SettingsFooterOverlapFree && !BoundsOverlap(buttonBounds, sliderBounds, 2f) &&
                                        settingsControllerRoot.rect.Contains(buttonBounds.min) &&
                                        settingsControllerRoot.rect.Contains(buttonBounds.max);
            string originalText = localReportLabel.text;
            bool textFits = true;
            int textCase = 0;
            // Each sample text must fit within the label rect plus 1 unit in both width and
            // height. textFits ANDs every result, so one overflowing sample fails the probe, and
            // every case is logged with its numbers.
            foreach (string sample in new[] { "SAVE REPORT ZIP\nNO UPLOAD", "ZIP SAVED\nSAVE AGAIN",
                "ZIP FAILED\nJSON SAVED", "SAVE FAILED\nRETRY LOCAL REPORT", "LOCAL REPORT\nUNAVAILABLE" })
            {
                localReportLabel.text = sample;
                bool sampleFits = localReportLabel.preferredWidth <= localReportLabel.rectTransform.rect.width + 1f &&
                                  localReportLabel.preferredHeight <= localReportLabel.rectTransform.rect.height + 1f;
                textFits &= sampleFits;
                Debug.Log($"[ReportMenuTextFit] case={++textCase} fontSize={localReportLabel.fontSize} " +
                          $"preferred={localReportLabel.preferredWidth}x{localReportLabel.preferredHeight} " +
                          $"available={localReportLabel.rectTransform.rect.width}x" +
                          $"{localReportLabel.rectTransform.rect.height} passed={sampleFits}");
            }
            // Restores the label before navigation starts. Without this the last sample would stay
            // shown, and the saved-text check below would compare against it.
            localReportLabel.text = originalText;
            EventSystem.current.SetSelectedGameObject(masterVolumeSlider.gameObject);
            // Simulates an upward move from master volume. ConfigureSettingsNavigation sets that
            // slider's up link to the report button whenever the button exists.
            ExecuteEvents.Execute(masterVolumeSlider.gameObject,
                new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Up },
                ExecuteEvents.moveHandler);
            bool reachable = EventSystem.current.currentSelectedGameObject == localReportButton.gameObject;
            // Forcing gamepad mode makes the outline show even when no gamepad is active.
            UpdateSettingsFocusPresentation(true);
            bool visible = SettingsFocusVisible && SettingsFocusedControlName == localReportButton.name;
            // Submit is sent only when the move reached the button, so an unreachable button
            // cannot produce a save.
            if (reachable) ExecuteEvents.Execute(localReportButton.gameObject,
                new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            // Success is an exact match on the label's saved state, line break included.
            bool saved = localReportLabel.text == "ZIP SAVED\nSAVE AGAIN";
            // The report button's down link is master volume, so this move should return the
            // selection there.
            ExecuteEvents.Execute(localReportButton.gameObject,
                new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Down },
                ExecuteEvents.moveHandler);
            bool returned = EventSystem.current.currentSelectedGameObject == masterVolumeSlider.gameObject;
            // Closes settings again only if the probe opened them, leaving the visibility as it
            // was found.
            if (!wasOpen) ToggleSettings();
            Debug.Log($"[LocalReportMenuNavigation] navigation={reached} framed={frameContainsControl} " +
                      $"textFits={textFits} panel={SettingsPanelFramed} footer={SettingsFooterOverlapFree} " +
                      $"button={buttonBounds} slider={sliderBounds} root={settingsControllerRoot.rect} " +
                      $"reached={reachable} focused={visible} saved={saved} returned={returned}");
            Debug.Log($"[ReportMenuBackdropProbe] hidden={backdropHidden}");
            return backdropHidden && reached && frameContainsControl && textFits && reachable && visible && saved && returned;
        }

        /// <summary>
        /// All four directions are overwritten on every call. The overrides after the first loop
        /// therefore replace the simple chain for the named controls, while other flow members such
        /// as rebindButtons[1] and [2] keep the chain links. If the first flow entry is null,
        /// nothing is configured. In two-column mode, left moves from the main column into
        /// graphicsSettingButtons, and each graphics button's right link returns to its matching
        /// main control.
        /// </summary>
        private void ConfigureSettingsNavigation(bool twoColumn)
        {
            Selectable[] flow = SettingsControllerSelectables();
            if (flow[0] == null) return;
            // Default vertical chain with left and right cleared. For example, a flow of [a, b, c]
            // gives a: down b; b: up a, down c; c: up b.
            for (int i = 0; i < flow.Length; i++) SetExplicitNavigation(flow[i],
                i > 0 ? flow[i-1] : null, i + 1 < flow.Length ? flow[i+1] : null, null, null);
            // Master volume moves up to the report button when it exists, otherwise straight to
            // font notices. This gives the column font notices, report, master, sfx, music,
            // deadzone.
            SetExplicitNavigation(masterVolumeSlider, localReportButton != null ? localReportButton : fontNoticesButton, sfxVolumeSlider,
                twoColumn ? graphicsSettingButtons[0] : null, null);
            SetExplicitNavigation(localReportButton, fontNoticesButton, masterVolumeSlider,
                twoColumn ? graphicsSettingButtons[0] : null, null);
            SetExplicitNavigation(fontNoticesButton, null, localReportButton != null ? localReportButton : masterVolumeSlider,
                twoColumn ? graphicsSettingButtons[0] : null, null);
            SetExplicitNavigation(sfxVolumeSlider, masterVolumeSlider, musicVolumeSlider,
                twoColumn ? graphicsSettingButtons[1] : null, null);
            SetExplicitNavigation(musicVolumeSlider, sfxVolumeSlider, gamepadDeadzoneSlider,
                twoColumn ? graphicsSettingButtons[2] : null, null);
            SetExplicitNavigation(gamepadDeadzoneSlider, musicVolumeSlider, hapticsToggle,
                twoColumn ? graphicsSettingButtons[3] : null, null);
            // Haptics, motion feedback, color vision and frame rate form a row joined by left and
            // right links. In single-column mode motion feedback's left link is haptics, and in
            // two-column mode it is graphics button 4.
            SetExplicitNavigation(hapticsToggle, gamepadDeadzoneSlider, keyboardBindingProfileButton,
                twoColumn ? graphicsSettingButtons[4] : null, motionFeedbackButton);
            SetExplicitNavigation(motionFeedbackButton, gamepadDeadzoneSlider, keyboardBindingProfileButton,
                twoColumn ? graphicsSettingButtons[4] : hapticsToggle, colorVisionButton);
            SetExplicitNavigation(colorVisionButton, gamepadDeadzoneSlider, gamepadBindingProfileButton,
                motionFeedbackButton, frameRateButton);
            SetExplicitNavigation(frameRateButton, gamepadDeadzoneSlider, gamepadBindingProfileButton,
                colorVisionButton, null);
            SetExplicitNavigation(keyboardBindingProfileButton, motionFeedbackButton, rebindButtons[0],
                twoColumn ? graphicsSettingButtons[5] : null, gamepadBindingProfileButton);
            SetExplicitNavigation(gamepadBindingProfileButton, colorVisionButton, rebindButtons[0],
                keyboardBindingProfileButton, null);
            SetExplicitNavigation(rebindButtons[0], keyboardBindingProfileButton, rebindButtons[1],
                twoColumn ? graphicsSettingButtons[5] : null, null);
            // Reset profile bindings moves up to rebindButtons[3] and has no down link. Its right
            // link is the reset-all button, which moves left back to it.
            SetExplicitNavigation(resetProfileBindingsButton, rebindButtons[3], null,
                twoColumn ? graphicsSettingButtons[5] : null, resetBindingsButton);
            SetExplicitNavigation(resetBindingsButton, rebindButtons[3], null, resetProfileBindingsButton, null);
            // Without a graphics root, the graphics column is never linked.
            if (graphicsSettingsRoot == null) return;
            // Pairs graphicsSettingButtons[i] with opposite[i] for the right link, so button 4
            // returns to motion feedback and button 5 to the first rebind button. These right
            // links are set only in two-column mode.
            Selectable[] opposite = { masterVolumeSlider, sfxVolumeSlider, musicVolumeSlider,
                                      gamepadDeadzoneSlider, motionFeedbackButton, rebindButtons[0] };
            for (int i=0;i<graphicsSettingButtons.Length;i++) SetExplicitNavigation(
                graphicsSettingButtons[i], i > 0 ? graphicsSettingButtons[i-1] : null,
                i + 1 < graphicsSettingButtons.Length ? graphicsSettingButtons[i+1] : null,
                null, twoColumn ? opposite[i] : null);
        }

        /// <summary>
        /// Navigation is a struct, so the code edits a copy and assigns it back; changing the
        /// property's fields in place would not stick. A null selectable is skipped, and a null
        /// neighbour means no move in that direction.
        /// </summary>
        private static void SetExplicitNavigation(Selectable selectable, Selectable up, Selectable down,
            Selectable left, Selectable right)
        {
            if (selectable == null) return;
            Navigation navigation = selectable.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = up;
            navigation.selectOnDown = down;
            navigation.selectOnLeft = left;
            navigation.selectOnRight = right;
            selectable.navigation = navigation;
        }

        /// <summary>
        /// Every flow node must be non-null and Explicit, and a fixed set of key links must match
        /// the configured graph. These are spot checks, not a comparison of every link.
        /// Single-column mode then requires four controls to have no left link. Two-column mode
        /// requires every graphics button to be Explicit with a right link, plus specific left
        /// links into the graphics column.
        /// </summary>
        private bool ValidateSettingsNavigation(bool twoColumn)
        {
            Selectable[] nodes = SettingsControllerSelectables();
            // A null node returns false before its navigation is read.
            foreach (Selectable node in nodes) if (node == null || node.navigation.mode != Navigation.Mode.Explicit) return false;
            if (masterVolumeSlider.navigation.selectOnUp != (localReportButton != null ? localReportButton : fontNoticesButton) ||
                (localReportButton != null && localReportButton.navigation.selectOnDown != masterVolumeSlider) ||
                masterVolumeSlider.navigation.selectOnDown != sfxVolumeSlider ||
                sfxVolumeSlider.navigation.selectOnDown != musicVolumeSlider ||
                musicVolumeSlider.navigation.selectOnDown != gamepadDeadzoneSlider ||
                gamepadDeadzoneSlider.navigation.selectOnDown != hapticsToggle ||
                hapticsToggle.navigation.selectOnRight != motionFeedbackButton ||
                motionFeedbackButton.navigation.selectOnRight != colorVisionButton ||
                colorVisionButton.navigation.selectOnLeft != motionFeedbackButton ||
                keyboardBindingProfileButton.navigation.selectOnRight != gamepadBindingProfileButton ||
                gamepadBindingProfileButton.navigation.selectOnLeft != keyboardBindingProfileButton ||
                keyboardBindingProfileButton.navigation.selectOnDown != rebindButtons[0] ||
                rebindButtons[0].navigation.selectOnDown != rebindButtons[1] ||
                rebindButtons[3].navigation.selectOnDown != resetProfileBindingsButton ||
                resetProfileBindingsButton.navigation.selectOnRight != resetBindingsButton ||
                resetBindingsButton.navigation.selectOnLeft != resetProfileBindingsButton) return false;
            if (!twoColumn)
                return masterVolumeSlider.navigation.selectOnLeft == null && hapticsToggle.navigation.selectOnLeft == null &&
                       keyboardBindingProfileButton.navigation.selectOnLeft == null && rebindButtons[0].navigation.selectOnLeft == null;
            for (int i=0;i<graphicsSettingButtons.Length;i++)
                if (graphicsSettingButtons[i] == null || graphicsSettingButtons[i].navigation.mode != Navigation.Mode.Explicit ||
                    graphicsSettingButtons[i].navigation.selectOnRight == null) return false;
            return masterVolumeSlider.navigation.selectOnLeft == graphicsSettingButtons[0] &&
                   gamepadDeadzoneSlider.navigation.selectOnLeft == graphicsSettingButtons[3] &&
                   keyboardBindingProfileButton.navigation.selectOnLeft == graphicsSettingButtons[5] &&
                   rebindButtons[0].navigation.selectOnLeft == graphicsSettingButtons[5] &&
                   resetProfileBindingsButton.navigation.selectOnLeft == graphicsSettingButtons[5];
        }

        /// <summary>
        /// Configures and validates the single-column layout, then the two-column layout, then
        /// reapplies the layout that was active and validates it. The two-column check passes
        /// automatically when there is no graphics root, because those links are never built.
        /// </summary>
        public bool DevelopmentProbeSettingsNavigationProfiles()
        {
            bool originalTwoColumn = SettingsTwoColumnLayout;
            ConfigureSettingsNavigation(false);
            bool singleValid = ValidateSettingsNavigation(false);
            ConfigureSettingsNavigation(true);
            bool twoValid = graphicsSettingsRoot == null || ValidateSettingsNavigation(true);
            ConfigureSettingsNavigation(originalTwoColumn);
            return singleValid && twoValid && ValidateSettingsNavigation(originalTwoColumn);
        }

        /// <summary>
        /// Breadth-first walk from master volume over all four links of each selectable, counting
        /// the distinct active selectables it can reach. Returns 0 without a master slider.
        /// </summary>
        public int DevelopmentReachableSettingsNavigationCount()
        {
            if (masterVolumeSlider == null) return 0;
            var visited = new HashSet<Selectable>();
            var queue = new Queue<Selectable>();
            queue.Enqueue(masterVolumeSlider);
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                // The enqueue test below sees only already-visited items, so a selectable can be
                // queued twice. visited.Add drops the second copy, and it also skips items
                // deactivated since they were queued.
                if (item == null || !item.gameObject.activeInHierarchy || !visited.Add(item)) continue;
                var navigation = item.navigation;
                Selectable[] edges = { navigation.selectOnUp, navigation.selectOnDown,
                                       navigation.selectOnLeft, navigation.selectOnRight };
                foreach (var edge in edges) if (edge != null && edge.gameObject.activeInHierarchy && !visited.Contains(edge))
                    queue.Enqueue(edge);
            }
            return visited.Count;
        }

        /// <summary>
        /// Gamepad mode comes from the argument if given, otherwise from current gamepad activity,
        /// and report-menu capture always forces it on. A scheme change is counted only after the
        /// first value has been recorded. The prompt shows pending-save status first, then the
        /// binding recovery notice, then the navigation prompt. The outline hides when settings are
        /// closed or when the selection is missing, inactive or outside settingsPanel.
        /// </summary>
        private void UpdateSettingsFocusPresentation(bool? forcedGamepad = null)
        {
            if (settingsFocusRoot == null || settingsFocusCanvas == null) return;
            bool gamepad = forcedGamepad ?? PcGamepadSupport.IsGamepadActive;
            if (developmentReportMenuCapture) gamepad = true;
            if (lastSettingsPromptGamepad != gamepad)
            {
                if (lastSettingsPromptGamepad.HasValue) SettingsInputSchemeTransitions++;
                lastSettingsPromptGamepad = gamepad;
            }
            string prompt = SettingsPersistence.HasPending ? SettingsPersistence.StatusText :
                AscentInputRouter.BindingsRecoveredOnLoad ? AscentInputRouter.RecoveryNotice : SettingsNavigationPrompt(gamepad);
            if (settingsNoteText.text != prompt) settingsNoteText.text = prompt;
            if (!settingsVisible)
            {
                settingsFocusCanvas.alpha = 0;
                SettingsFocusedControlName = string.Empty;
                return;
            }
            var selected = EventSystem.current?.currentSelectedGameObject;
            var target = selected != null ? selected.GetComponent<RectTransform>() : null;
            if (target == null || !selected.activeInHierarchy || !selected.transform.IsChildOf(settingsPanel))
            {
                settingsFocusCanvas.alpha = 0;
                SettingsFocusedControlName = string.Empty;
                return;
            }
            if (selected != lastSettingsFocusedObject)
            {
                if (lastSettingsFocusedObject != null) SettingsFocusTransitions++;
                lastSettingsFocusedObject = selected;
            }
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // GetWorldCorners returns all four corners, and taking the min and max of them in
            // settingsPanel space gives an axis-aligned box even if the control is rotated or
            // scaled.
            Vector2 min = settingsPanel.InverseTransformPoint(corners[0]);
            Vector2 max = min;
            for (int i = 1; i < corners.Length; i++)
            {
                Vector2 point = settingsPanel.InverseTransformPoint(corners[i]);
                min = Vector2.Min(min, point); max = Vector2.Max(max, point);
            }
            // With both anchors on one point, sizeDelta is the absolute size of the outline and
            // not an offset from a stretched area.
            settingsFocusRoot.anchorMin = settingsFocusRoot.anchorMax = Vector2.one;
            settingsFocusRoot.pivot = new Vector2(0.5f, 0.5f);
            settingsFocusRoot.anchoredPosition = (min + max) * 0.5f;
            // Pads 5 units on each side. For example, a 200x40 control gets a 210x50 outline,
            // which is why the focus probe expects the outline to be wider than the slider.
            settingsFocusRoot.sizeDelta = max - min + new Vector2(10f, 10f);
            // Moving the outline to last sibling draws it above the other children of its parent.
            settingsFocusRoot.SetAsLastSibling();
            float motion = AccessibilitySettings.MotionScale;
            // The scale pulses by ±1.8% at 6 radians per second of unscaled time, multiplied by
            // the motion scale. With motion 1 it ranges from 0.982 to 1.018, and with motion 0 it
            // stays at 1.
            settingsFocusRoot.localScale = Vector3.one *
                (1f + Mathf.Sin(Time.unscaledTime * 6f) * 0.018f * motion);
            var color = AccessibilitySettings.SemanticColor(SemanticColorPurpose.Safe);
            foreach (var border in settingsFocusBorders) border.color = color;
            settingsFocusCanvas.alpha = 1;
            SettingsFocusedControlName = selected.name;
        }

        private static string SettingsNavigationPrompt(bool gamepad) => SettingsNavigationPrompt(gamepad, Application.isMobilePlatform);

        /// <summary>
        /// The touch prompt applies only on mobile without a gamepad, so an active gamepad gets the
        /// gamepad prompt even on mobile. The probes look for the substrings ENTER and A/× to tell
        /// the keyboard and gamepad prompts apart.
        /// </summary>
        public static string SettingsNavigationPrompt(bool gamepad, bool mobile) =>
            mobile && !gamepad ? "터치: 선택·조절  ·  설정 버튼: 닫기" :
            gamepad ? "D-PAD/스틱: 이동  ·  A/×: 선택  ·  B/○: 닫기" :
                      "방향키: 이동  ·  ENTER: 선택  ·  ESC: 닫기";

        /// <summary>
        /// On mobile the touch prompt is used whatever the session state. Elsewhere an active
        /// session gets the party-management prompt.
        /// </summary>
        public static string PauseNavigationPrompt(bool sessionActive, bool mobile) =>
            mobile ? "버튼을 터치해 선택  ·  계속하기: 닫기" :
            sessionActive ? "→ 파티 관리  ·  A 선택  ·  B/ESC 뒤로" :
                            "ESC / B / 메뉴: 뒤로  |  ENTER / A: 선택";

        /// <summary>
        /// Needs settings open. First it selects master volume in keyboard mode and checks the
        /// outline, the ENTER prompt and the padded width. Then it selects a gamepad target, which
        /// is the first graphics button in two-column mode and otherwise color vision. In gamepad
        /// mode, both the focus and scheme counters must have risen.
        /// </summary>
        public bool DevelopmentProbeSettingsFocusPresentation()
        {
            if (!settingsVisible || EventSystem.current == null) return false;
            var originalSelected = EventSystem.current.currentSelectedGameObject;
            int focusBefore = SettingsFocusTransitions, schemeBefore = SettingsInputSchemeTransitions;
            EventSystem.current.SetSelectedGameObject(masterVolumeSlider.gameObject);
            UpdateSettingsFocusPresentation(false);
            bool mouseOutline = SettingsFocusVisible && SettingsFocusedControlName == masterVolumeSlider.name &&
                                SettingsInputPrompt.Contains("ENTER") &&
                                settingsFocusRoot.sizeDelta.x > masterVolumeSlider.GetComponent<RectTransform>().rect.width;
            Selectable gamepadTarget = SettingsTwoColumnLayout && graphicsSettingButtons[0] != null
                ? graphicsSettingButtons[0] : colorVisionButton;
            EventSystem.current.SetSelectedGameObject(gamepadTarget.gameObject);
            UpdateSettingsFocusPresentation(true);
            bool gamepadOutline = SettingsFocusVisible && SettingsFocusedControlName == gamepadTarget.name &&
                                  SettingsInputPrompt.Contains("A/×") && SettingsFocusTransitions > focusBefore &&
                                  SettingsInputSchemeTransitions > schemeBefore;
            EventSystem.current.SetSelectedGameObject(originalSelected != null && originalSelected.activeInHierarchy
                ? originalSelected : masterVolumeSlider.gameObject);
            // Clearing the recorded scheme first makes this last update count as a first detection
            // and not as another transition. The selection was already restored to the original,
            // or to master volume if the original is gone or inactive.
            lastSettingsPromptGamepad = null; UpdateSettingsFocusPresentation();
            return mouseOutline && gamepadOutline;
        }

        /// <summary>
        /// Builds a 195x8 meter with two fill images and a threshold marker. Their raycast targets
        /// are off so they never catch pointer input over the settings controls. The zero-input
        /// update draws the starting state.
        /// </summary>
        private void BuildDeadzonePreview(Transform parent)
        {
            var meter = CreatePanel("Deadzone Input Meter", parent, new Color(0.060f, 0.080f, 0.140f, 0.96f));
            SetAnchored(meter, new Vector2(0f, 1f), new Vector2(132f, -227f), new Vector2(195f, 8f), new Vector2(0f, 1f));
            meter.GetComponent<Image>().raycastTarget = false;
            settingsDeadzoneRawFill = CreatePanel("Raw Stick Input", meter, new Color(0.38f, 0.48f, 0.72f, 0.72f)).GetComponent<Image>();
            settingsDeadzoneRawFill.raycastTarget = false;
            settingsDeadzoneFilteredFill = CreatePanel("Filtered Stick Input", meter,
                AccessibilitySettings.SemanticColor(SemanticColorPurpose.Safe)).GetComponent<Image>();
            settingsDeadzoneFilteredFill.raycastTarget = false;
            settingsDeadzoneMarker = CreatePanel("Deadzone Threshold", meter, new Color(1f, 0.82f, 0.34f, 0.98f));
            settingsDeadzoneMarker.GetComponent<Image>().raycastTarget = false;
            UpdateDeadzonePreview(Vector2.zero);
        }

        /// <summary>
        /// The percentage is value×100 with no decimals, so 0.456 shows as 46%. The other two
        /// volume handlers format the same way.
        /// </summary>
        private void HandleMasterVolumeChanged(float value)
        {
            CombatFeedback.SetMasterVolume(value);
            RequestSettingsAudioPreview($"전체 음량 {value * 100f:0}%");
        }

        private void HandleSfxVolumeChanged(float value)
        {
            CombatFeedback.SetSfxVolume(value);
            RequestSettingsAudioPreview($"효과음 {value * 100f:0}%");
        }

        private void HandleMusicVolumeChanged(float value)
        {
            CombatFeedback.SetMusicVolume(value);
            RequestSettingsAudioPreview($"배경음 {value * 100f:0}%");
        }

        private void HandleDeadzoneChanged(float value)
        {
            PcGamepadSupport.SetStickDeadzone(value);
            // The deadzone is shown to two decimals, so 0.125 shows as 0.13.
            SetSettingsPreviewMessage($"스틱 무반응 {value:0.00} · 왼쪽 스틱 이동", 1.35f);
            UpdateDeadzonePreview();
        }

        /// <summary>
        /// The pulse comes after haptics are turned on and before they are turned off, so in both
        /// cases it is sent while the setting is still on. The request counter rises on every
        /// change.
        /// </summary>
        private void HandleHapticsChanged(bool enabled)
        {
            SettingsHapticPreviewRequests++;
            if (enabled)
            {
                CombatFeedback.SetHaptics(true);
                CombatFeedback.Pulse(CombatHaptic.Medium);
            }
            else
            {
                CombatFeedback.Pulse(CombatHaptic.Medium);
                CombatFeedback.SetHaptics(false);
            }
            SetSettingsPreviewMessage(enabled ? "진동 켬 · 시험 진동" : "진동 끔 · 마지막 진동", 1.35f);
        }

        /// <summary>
        /// The message and the request counter update on every call, but the cue plays at most once
        /// per 0.12 s of unscaled time, so it still works when time scale is zero. For example,
        /// calls at 0, 0.05 and 0.13 s give 3 requests and 2 signals.
        /// </summary>
        private void RequestSettingsAudioPreview(string message)
        {
            SettingsAudioPreviewRequests++;
            SetSettingsPreviewMessage(message + " · 확인음", 1.35f);
            if (Time.unscaledTime < nextSettingsAudioPreviewTime) return;
            nextSettingsAudioPreviewTime = Time.unscaledTime + 0.12f;
            SettingsAudioPreviewSignals++;
            CombatFeedback.Play(CombatCue.PartyRally, false);
        }

        /// <summary>
        /// The expiry time is stored even when there is no hint text to write to.
        /// </summary>
        private void SetSettingsPreviewMessage(string message, float duration = 1.35f)
        {
            settingsPreviewMessageUntil = Time.unscaledTime + duration;
            if (rebindHintText != null) rebindHintText.text = message;
        }
    }
}
