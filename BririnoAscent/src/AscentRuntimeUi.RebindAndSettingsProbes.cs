/*
 * Drives the settings panel's live feedback and key-rebinding screen, plus development probes that
 * exercise that UI. A deadzone bar shows raw and filtered stick magnitude, with a tick at the
 * current deadzone. The rebind flow locks the panel's buttons while AscentInputRouter captures
 * input and unlocks them from the router's completion callback. rebindProfileGamepad selects which
 * binding set the rows, profile buttons and hints show. rebindHintText serves as a shared status
 * line that handlers, countdowns and idle hints overwrite in turn. The probes drive the real
 * handlers with controlled values, read counters as before/after deltas, check text and widths,
 * then restore the prior state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Bririno.Ascent;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
public sealed partial class AscentRuntimeUi : MonoBehaviour
{
    /// <summary>
    /// Picks its input in priority order: an explicit forcedInput, then the development override
    /// while it has not expired, then the active pad's left stick, and finally zero when no pad is
    /// present. Results are published in the SettingsDeadzone* properties that the probes read.
    /// </summary>
    private void UpdateDeadzonePreview(Vector2? forcedInput = null)
    {
        // With any of the three widgets missing nothing is drawn and the sample counter is not
        // advanced.
        if (settingsDeadzoneRawFill == null || settingsDeadzoneFilteredFill == null ||
            settingsDeadzoneMarker == null) return;
        Gamepad pad = PcGamepadSupport.PollActiveGamepad();
        // Unscaled time keeps the one-second override expiring even when the game's time scale is
        // zero.
        Vector2 raw = forcedInput ?? (Time.unscaledTime < developmentDeadzonePreviewUntil ?
            developmentDeadzonePreviewInput : pad?.leftStick.ReadValue() ?? Vector2.zero);
        // Clamping keeps the bar within its track: a diagonal stick at (1, 1) has magnitude about
        // 1.41 and is drawn as 1.
        SettingsDeadzoneRawMagnitude = Mathf.Clamp01(raw.magnitude);
        Vector2 filtered = PcGamepadSupport.FilterStick(raw);
        SettingsDeadzoneFilteredMagnitude = Mathf.Clamp01(filtered.magnitude);
        SettingsDeadzoneMarkerFraction = PcGamepadSupport.StickDeadzone;

        // Anchoring from the left edge to (magnitude, 1) with zero offsets makes the fill's width
        // that fraction of its parent, so 0.4 fills 40%.
        settingsDeadzoneRawFill.rectTransform.anchorMin = Vector2.zero;
        settingsDeadzoneRawFill.rectTransform.anchorMax =
            new Vector2(SettingsDeadzoneRawMagnitude, 1f);
        settingsDeadzoneRawFill.rectTransform.offsetMin = Vector2.zero;
        settingsDeadzoneRawFill.rectTransform.offsetMax = Vector2.zero;
        settingsDeadzoneFilteredFill.rectTransform.anchorMin = Vector2.zero;
        settingsDeadzoneFilteredFill.rectTransform.anchorMax =
            new Vector2(SettingsDeadzoneFilteredMagnitude, 1f);
        settingsDeadzoneFilteredFill.rectTransform.offsetMin = Vector2.zero;
        settingsDeadzoneFilteredFill.rectTransform.offsetMax = Vector2.zero;
        // The colour is fetched on every sample, so an accessibility palette change shows on the
        // next update.
        settingsDeadzoneFilteredFill.color =
            AccessibilitySettings.SemanticColor(SemanticColorPurpose.Safe);

        // Anchoring both corners to one point places the tick at the deadzone fraction along the
        // track, vertically centred. The centre pivot and zero position put the thin 3×14 tick's
        // middle exactly on that point.
        settingsDeadzoneMarker.anchorMin = settingsDeadzoneMarker.anchorMax =
            new Vector2(SettingsDeadzoneMarkerFraction, 0.5f);
        settingsDeadzoneMarker.pivot = new Vector2(0.5f, 0.5f);
        settingsDeadzoneMarker.anchoredPosition = Vector2.zero;
        settingsDeadzoneMarker.sizeDelta = new Vector2(3f, 14f);
        // Probes compare this count before and after a call to confirm the preview was redrawn.
        SettingsDeadzonePreviewSamples++;
    }

    /// <summary>
    /// Feeds each setting's current value back through its change handler and checks the hint text
    /// each one leaves. It then takes two forced deadzone samples and restores every setting. It
    /// returns true only if all checks and the expected counter deltas hold.
    /// </summary>
    public bool DevelopmentProbeSettingsLivePreview()
    {
        // Drops any override left by DevelopmentSetDeadzonePreviewInput, so later unforced updates
        // read the real pad again.
        developmentDeadzonePreviewUntil = 0f;
        // Snapshots settings and counters first, because the handlers and forced samples below
        // change both.
        float masterValue = CombatFeedback.MasterVolume;
        float sfxValue = CombatFeedback.SfxVolume;
        float musicValue = CombatFeedback.MusicVolume;
        float deadzoneValue = PcGamepadSupport.StickDeadzone;
        bool hapticsValue = CombatFeedback.HapticsEnabled;
        int previewRequestsBefore = SettingsAudioPreviewRequests;
        int previewSignalsBefore = SettingsAudioPreviewSignals;
        int hapticRequestsBefore = SettingsHapticPreviewRequests;
        int deadzoneSamplesBefore = SettingsDeadzonePreviewSamples;

        // The value is unchanged, but the handler still rewrites the hint and requests an audio
        // preview. The three audio handlers together are expected to add exactly three requests.
        HandleMasterVolumeChanged(masterValue);
        bool masterStatus = rebindHintText.text.StartsWith("전체 음량 ", StringComparison.Ordinal) &&
            rebindHintText.text.EndsWith(" · 확인음", StringComparison.Ordinal) && rebindHintText.isActiveAndEnabled;
        HandleSfxVolumeChanged(sfxValue);
        bool sfxStatus = rebindHintText.text.StartsWith("효과음 ", StringComparison.Ordinal) &&
            rebindHintText.isActiveAndEnabled;
        HandleMusicVolumeChanged(musicValue);
        bool musicStatus = rebindHintText.text.StartsWith("배경음 ", StringComparison.Ordinal) &&
            rebindHintText.isActiveAndEnabled;
        HandleDeadzoneChanged(deadzoneValue);
        bool deadzoneStatus = rebindHintText.text.StartsWith("스틱 무반응 ", StringComparison.Ordinal) &&
            rebindHintText.isActiveAndEnabled;
        // Haptics are forced on to obtain the test vibration whatever the user chose; the saved
        // value is put back below.
        HandleHapticsChanged(true);
        bool hapticsStatus = rebindHintText.text == "진동 켬 · 시험 진동" && rebindHintText.isActiveAndEnabled;
        // Input at half the deadzone, for example (0.1, 0) with a deadzone of 0.2, must filter to
        // effectively zero.
        UpdateDeadzonePreview(new Vector2(deadzoneValue * 0.5f, 0f));
        bool deadzoneFiltered = SettingsDeadzoneFilteredMagnitude <= 0.001f;
        // A strong 0.8 push must read at least 0.79 raw and still pass some magnitude through the
        // filter.
        UpdateDeadzonePreview(new Vector2(0.8f, 0f));
        bool rawPassThroughPreview = SettingsDeadzoneRawMagnitude >= 0.79f &&
            SettingsDeadzoneFilteredMagnitude > 0f;

        // Development inspection uses this non-destructive probe; restore the
        // user's actual settings after controlled preview values have been tested.
        CombatFeedback.SetMasterVolume(masterValue);
        CombatFeedback.SetSfxVolume(sfxValue);
        CombatFeedback.SetMusicVolume(musicValue);
        PcGamepadSupport.SetStickDeadzone(deadzoneValue);
        CombatFeedback.SetHaptics(hapticsValue);
        // SetIsOnWithoutNotify leaves onValueChanged silent. Restoring the toggle therefore cannot
        // run the haptics handler again and add to the haptic request count checked below.
        hapticsToggle?.SetIsOnWithoutNotify(hapticsValue);
        // Leaves the bar idle instead of showing the 0.8 test push. It also recomputes the marker
        // after the deadzone restore, which the final marker comparison relies on.
        UpdateDeadzonePreview(Vector2.zero);

        // The samples at 76, 78 and 90 give at least three. A marker matching the saved deadzone
        // confirms that SetStickDeadzone restored the original value.
        return masterStatus && sfxStatus && musicStatus && deadzoneStatus && hapticsStatus && deadzoneFiltered &&
            rawPassThroughPreview && SettingsAudioPreviewRequests - previewRequestsBefore == 3 &&
            SettingsAudioPreviewSignals - previewSignalsBefore >= 1 &&
            SettingsHapticPreviewRequests - hapticRequestsBefore == 1 &&
            SettingsDeadzonePreviewSamples - deadzoneSamplesBefore >= 3 &&
            Mathf.Abs(SettingsDeadzoneMarkerFraction - deadzoneValue) <= 0.001f;
    }

    /// <summary>
    /// The magnitude is clamped to 0..1 on the x axis, so 1.5 becomes (1, 0). It is shown
    /// immediately and overrides the live stick for one second of unscaled time.
    /// </summary>
    public void DevelopmentSetDeadzonePreviewInput(float magnitude)
    {
        developmentDeadzonePreviewInput = new Vector2(Mathf.Clamp01(magnitude), 0f);
        developmentDeadzonePreviewUntil = Time.unscaledTime + 1f;
        UpdateDeadzonePreview(developmentDeadzonePreviewInput);
    }

    /// <summary>
    /// Two columns are used only off mobile at widths of 960 or more, needing 860 units of width
    /// instead of 420. topMargin is 12% of height, held between 72 and 132. Scale is the smallest
    /// of 1, the vertical fit of a 642-unit panel below the margin with 24 spare, and the
    /// horizontal fit after 44 units. It is then held to 0.62..1. For a 780×640 mobile screen: top
    /// 76.8, vertical (640−76.8−24)/642 ≈ 0.84, horizontal 736/420 ≈ 1.75, so scale 0.84.
    /// </summary>
    private static void EvaluateSettingsLayout(
        float width, float height, bool mobile, out bool twoColumn, out float scale, out float topMargin)
    {
        twoColumn = !mobile && width >= 960f;
        float requiredWidth = twoColumn ? 860f : 420f;
        topMargin = Mathf.Clamp(height * 0.12f, 72f, 132f);
        scale = Mathf.Clamp(Mathf.Min(
            1f, (height - topMargin - 24f) / 642f, (width - 44f) / requiredWidth),
            0.62f, 1f);
    }

    /// <summary>
    /// Expected numbers: 1920×1080 gives two columns at scale 1. 920×760 desktop is below 960, so
    /// one column, with top 91.2 and the panel ending at 733.2. The 780×640 mobile case ends at
    /// 76.8 + 539.2 = 616. The bottom checks allow one unit of slack.
    /// </summary>
    public static bool DevelopmentProbeSettingsLayoutProfiles()
    {
        EvaluateSettingsLayout(1920f, 1080f, false, out bool wide, out float wideScale, out _);
        EvaluateSettingsLayout(920f, 760f, false, out bool narrow, out float narrowScale, out float narrowTop);
        EvaluateSettingsLayout(780f, 640f, true, out bool mobile, out float mobileScale, out float mobileTop);
        return wide && wideScale >= 0.99f && !narrow && narrowScale >= 0.8f &&
            narrowTop + 642f * narrowScale <= 761f && !mobile && mobileScale >= 0.62f &&
            mobileTop + 642f * mobileScale <= 641f;
    }

    /// <summary>
    /// The inequalities are strict, so with zero padding boxes that only touch do not overlap.
    /// Positive padding widens the second box on every side. Only x and y are compared, and z is
    /// ignored.
    /// </summary>
    private static bool BoundsOverlap(Bounds first, Bounds second, float padding)
    {
        return first.min.x < second.max.x + padding && first.max.x > second.min.x - padding &&
               first.min.y < second.max.y + padding && first.max.y > second.min.y - padding;
    }

    private void BeginRebind(RebindableAction action)
    {
        // A second request during an active capture is ignored, so two captures never run at once.
        if (AscentInputRouter.IsRebinding) return;
        // The profile is read once, so the capture targets the profile selected when it started.
        bool gamepad = rebindProfileGamepad;
        const int seconds = 10;
        rebindHintText.text = RebindInstruction(action, gamepad, seconds);
        // Buttons stay locked until the router's callback fires. The callback shows its message
        // for 3 seconds, unlocks the buttons and redraws the binding rows.
        SetRebindInteractable(false);
        AscentInputRouter.BeginRebind(action, gamepad, message =>
        {
            SetSettingsPreviewMessage(message, 3f);
            SetRebindInteractable(true);
            RefreshRebindLabels();
        });
    }

    private static string RebindInstruction(
        RebindableAction action, bool gamepad, int seconds) =>
        RebindInstruction(action, gamepad, seconds, Application.isMobilePlatform);

    /// <summary>
    /// Mobile text names closing the settings as the way to cancel. Desktop text names START for a
    /// pad and ESC for a keyboard. The explicit mobile flag lets callers format either variant on
    /// any platform.
    /// </summary>
    public static string RebindInstruction(
        RebindableAction action, bool gamepad, int seconds, bool mobile)
    {
        return mobile
            ? string.Format("{0} · {1} 입력 · 설정 닫기 취소 · {2}초",
                AscentInputRouter.ActionLabel(action), gamepad ? "패드" : "외부 키", seconds)
            : string.Format("{0} · {1} 입력 · {2} 취소 · {3}초", AscentInputRouter.ActionLabel(action),
                gamepad ? "패드 버튼" : "키", gamepad ? "START" : "ESC", seconds);
    }

    private void UpdateRebindPresentation()
    {
        if (!AscentInputRouter.IsRebinding || rebindHintText == null) return;
        // Rounding up keeps the shown count at the full number until a whole second passes: 9.2
        // seconds left shows 10.
        int seconds = Mathf.CeilToInt(AscentInputRouter.RebindRemainingSeconds);
        bool gamepad = rebindProfileGamepad;
        rebindHintText.text = RebindInstruction(
            AscentInputRouter.ActiveRebindAction, gamepad, seconds);
    }

    private void SelectRebindProfile(bool gamepad)
    {
        // Re-selecting the current profile or switching mid-capture does nothing, so
        // SettingsRebindProfileSwitches counts only real changes.
        if (AscentInputRouter.IsRebinding || rebindProfileGamepad == gamepad) return;
        rebindProfileGamepad = gamepad;
        SettingsRebindProfileSwitches++;
        // Selecting the pad profile with no pad connected is allowed, and the message says so.
        SetSettingsPreviewMessage(gamepad && Gamepad.current == null
            ? "패드 조작 · 연결 없이 설정 가능"
            : (gamepad ? "패드" : "키보드") + " 조작 · 준비 완료", 1.35f);
        RefreshRebindLabels();
    }

    private void ResetSelectedProfileBindings()
    {
        // Only the visible profile's bindings are reset; the other profile keeps its custom keys.
        AscentInputRouter.ResetBindings(rebindProfileGamepad);
        SetSettingsPreviewMessage((rebindProfileGamepad ? "패드" : "키보드") + " 조작 기본값 복구", 1.35f);
        RefreshRebindLabels();
    }

    private void ResetAllBindings()
    {
        AscentInputRouter.ResetBindings();
        SetSettingsPreviewMessage("모든 조작 기본값 복구", 1.35f);
        RefreshRebindLabels();
    }

    /// <summary>
    /// Locks every row, both profile buttons and both reset buttons, so a profile switch or reset
    /// cannot start during a capture. Null entries are skipped.
    /// </summary>
    private void SetRebindInteractable(bool interactable)
    {
        foreach (Button button in rebindButtons)
            if (button != null) button.interactable = interactable;
        if (keyboardBindingProfileButton != null) keyboardBindingProfileButton.interactable = interactable;
        if (gamepadBindingProfileButton != null) gamepadBindingProfileButton.interactable = interactable;
        if (resetProfileBindingsButton != null) resetProfileBindingsButton.interactable = interactable;
        if (resetBindingsButton != null) resetBindingsButton.interactable = interactable;
    }

    private void RefreshRebindLabels()
    {
        // Note priority: pending save status first, then the load-recovery notice, then the
        // navigation prompt. The first two are drawn in the caution orange.
        Color caution = new Color(1f, 0.68f, 0.3f);
        if (settingsNoteText != null)
        {
            settingsNoteText.text = SettingsPersistence.HasPending
                ? SettingsPersistence.StatusText
                : AscentInputRouter.BindingsRecoveredOnLoad
                    ? AscentInputRouter.RecoveryNotice
                    : SettingsNavigationPrompt(PcGamepadSupport.IsGamepadActive);
            settingsNoteText.color = SettingsPersistence.HasPending ||
                AscentInputRouter.BindingsRecoveredOnLoad
                    ? caution : new Color(0.65f, 0.7f, 0.84f);
        }
        if (graphicsSaveHintText != null)
        {
            graphicsSaveHintText.text = SettingsPersistence.StatusText;
            graphicsSaveHintText.color = SettingsPersistence.HasPending
                ? caution : new Color(0.62f, 0.68f, 0.82f);
        }
        bool gamepad = rebindProfileGamepad;
        // Row index doubles as the RebindableAction value, so rebindTexts must stay in the enum's
        // order.
        for (int index = 0; index < rebindTexts.Length; index++)
            if (rebindTexts[index] != null)
            {
                RebindableAction action = (RebindableAction)index;
                rebindTexts[index].text = AscentInputRouter.ActionLabel(action) + "  ·  " +
                    AscentInputRouter.BindingLabel(action, gamepad);
            }
        if (keyboardBindingProfileText != null)
            keyboardBindingProfileText.text = gamepad ? "키보드" : "● 키보드";
        if (gamepadBindingProfileText != null)
            gamepadBindingProfileText.text = (gamepad ? "● " : string.Empty) +
                (Gamepad.current == null ? "패드 미연결" : "패드");
        if (keyboardBindingProfileButton != null)
            SetButtonColor(keyboardBindingProfileButton, gamepad
                ? new Color(0.11f, 0.18f, 0.31f, 0.96f)
                : new Color(0.18f, 0.44f, 0.66f, 0.98f));
        if (gamepadBindingProfileButton != null)
            SetButtonColor(gamepadBindingProfileButton, gamepad
                ? new Color(0.18f, 0.44f, 0.66f, 0.98f)
                : new Color(0.11f, 0.18f, 0.31f, 0.96f));
        // The idle hint is written only when no capture is running and no preview message is still
        // timed. This keeps a countdown or a temporary message from being overwritten.
        if (rebindHintText != null && !AscentInputRouter.IsRebinding && Time.unscaledTime >= settingsPreviewMessageUntil)
            rebindHintText.text = Application.isMobilePlatform
                ? (gamepad ? "외부 패드 키 설정 · 터치 조작은 유지" : "외부 키보드 키 설정 · 터치 조작은 유지")
                : (gamepad ? "패드 조작" : "키보드 조작");
    }

    /// <summary>
    /// Forces the panel visible and runs the graphics settings probe. Its callback receives a
    /// preview and a clock setter and walks six cases: open and focus, re-focus, timeout, Keep,
    /// Revert, app focus loss and settings close. The finally block restores visibility, the dialog
    /// and the previous selection even if a case throws.
    /// </summary>
    public bool DevelopmentProbeDisplayConfirmation()
    {
        if (displayConfirmationRoot == null) return false;
        bool wasVisible = settingsVisible;
        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        bool passed = true;
        int cases = 0;
        try
        {
            settingsVisible = true;
            bool development = DesktopGraphicsSettings.DevelopmentProbeDisplayConfirmation(
                (preview, setTime) =>
                {
                    preview.Begin(0, 1, 1, 2);
                    RefreshDisplayConfirmation();
                    cases++;
                    // The dialog must be shown with Revert focused. Revert and Keep must link to
                    // each other for left/right navigation, and the countdown text must fit its
                    // box within one unit.
                    passed &= displayConfirmationRoot.gameObject.activeSelf &&
                              EventSystem.current?.currentSelectedGameObject == displayRevertButton.gameObject &&
                              displayRevertButton.navigation.selectOnRight == displayKeepButton &&
                              displayKeepButton.navigation.selectOnLeft == displayRevertButton &&
                              displayConfirmationCountdown.preferredWidth <=
                              displayConfirmationCountdown.rectTransform.rect.width + 1f;
                    // With the selection cleared, a refresh must put focus back on Revert, so a
                    // controller user is never left without a focused button.
                    EventSystem.current?.SetSelectedGameObject(null);
                    RefreshDisplayConfirmation();
                    passed &= EventSystem.current?.currentSelectedGameObject == displayRevertButton.gameObject;
                    // Advancing the probe clock to 15 seconds and ticking must end the pending
                    // preview and hide the dialog.
                    setTime(15.0);
                    DesktopGraphicsSettings.TickDisplayConfirmation();
                    RefreshDisplayConfirmation();
                    cases++;
                    passed &= !preview.Pending && !displayConfirmationRoot.gameObject.activeSelf;

                    preview.Begin(0, 1, 1, 2);
                    RefreshDisplayConfirmation();
                    // Each of the following cases starts a fresh preview, ends it one way, and
                    // expects it no longer pending.
                    displayKeepButton.onClick.Invoke();
                    cases++;
                    passed &= !preview.Pending && !displayConfirmationRoot.gameObject.activeSelf;

                    preview.Begin(0, 1, 1, 2);
                    RefreshDisplayConfirmation();
                    displayRevertButton.onClick.Invoke();
                    cases++;
                    passed &= !preview.Pending;

                    preview.Begin(0, 1, 1, 2);
                    RefreshDisplayConfirmation();
                    // Losing application focus must also resolve a pending preview.
                    OnApplicationFocus(false);
                    RefreshDisplayConfirmation();
                    cases++;
                    passed &= !preview.Pending;

                    preview.Begin(0, 1, 1, 2);
                    RefreshDisplayConfirmation();
                    // Closing the settings panel must resolve a pending preview as well.
                    settingsVisible = false;
                    RefreshDisplayConfirmation();
                    cases++;
                    passed &= !preview.Pending;
                });
            passed &= development;
        }
        finally
        {
            settingsVisible = wasVisible;
            RefreshDisplayConfirmation();
            EventSystem.current?.SetSelectedGameObject(selected);
        }
        Debug.Log(string.Format("[DisplayConfirmationUI] cases={0} passed={1} actualDisplayChanged=False actualPlayerPrefsModified=False pixelCapture=False", cases, passed));
        // Six is the number of cases++ steps in the callback; fewer means a case was never
        // reached.
        return passed && cases == 6;
    }

    /// <summary>
    /// The persistence probe simulates a failed save and a retry, calling back with the pending
    /// state each time. After each callback the labels are refreshed and the note must match the
    /// same priority as RefreshRebindLabels and fit its box. Exactly two callbacks are expected.
    /// The final refresh redraws the labels for the real state.
    /// </summary>
    public bool DevelopmentProbeSettingsSaveNotice()
    {
        bool passed = settingsNoteText != null;
        int observed = 0;
        bool development = SettingsPersistence.DevelopmentProbeFailureAndRetry(pending =>
        {
            RefreshRebindLabels();
            observed++;
            passed &= settingsNoteText != null &&
                settingsNoteText.text == (pending ? SettingsPersistence.StatusText
                    : AscentInputRouter.BindingsRecoveredOnLoad
                        ? AscentInputRouter.RecoveryNotice
                        : SettingsNavigationPrompt(PcGamepadSupport.IsGamepadActive)) &&
                settingsNoteText.preferredWidth <=
                settingsNoteText.rectTransform.rect.width + 1f;
            if (graphicsSaveHintText != null)
                passed &= graphicsSaveHintText.text == SettingsPersistence.StatusText &&
                    graphicsSaveHintText.preferredWidth <=
                    graphicsSaveHintText.rectTransform.rect.width + 1f;
        });
        RefreshRebindLabels();
        Debug.Log(string.Format("[SettingsSaveUI] states={0} passed={1} actualPlayerPrefsModified=False pixelCapture=False", observed, passed && development));
        return passed && development && observed == 2;
    }

    public bool DevelopmentProbeSettingsRebindProfiles()
    {
        if (keyboardBindingProfileButton == null || gamepadBindingProfileButton == null ||
            rebindTexts[0] == null || AscentInputRouter.IsRebinding) return false;
        bool original = rebindProfileGamepad;
        int switchesBefore = SettingsRebindProfileSwitches;

        // Forcing the gamepad flag directly makes the following SelectRebindProfile(false) a real
        // switch, so it is counted.
        rebindProfileGamepad = true;
        SelectRebindProfile(false);
        // Row 0 is the Attack action, so its text must pair that label with the keyboard binding.
        bool keyboard = SettingsRebindProfile == "KEYBOARD" &&
            rebindTexts[0].text == "공격  ·  " +
            AscentInputRouter.BindingLabel(RebindableAction.Attack, false) &&
            keyboardBindingProfileText.text == "● 키보드";
        bool fitsKeyboard = true;
        foreach (Text text in rebindTexts)
            fitsKeyboard &= text != null && text.preferredWidth <= text.rectTransform.rect.width + 1f;

        SelectRebindProfile(true);
        bool gamepad = SettingsRebindProfile == "GAMEPAD" &&
            rebindTexts[0].text == "공격  ·  " +
            AscentInputRouter.BindingLabel(RebindableAction.Attack, true) &&
            gamepadBindingProfileText.text.StartsWith("● 패드", StringComparison.Ordinal);
        bool fits = keyboardBindingProfileText.preferredWidth <=
                keyboardBindingProfileText.rectTransform.rect.width + 1f &&
            gamepadBindingProfileText.preferredWidth <=
                gamepadBindingProfileText.rectTransform.rect.width + 1f;
        foreach (Text text in rebindTexts)
            fits &= text != null && text.preferredWidth <= text.rectTransform.rect.width + 1f;
        // Reset button labels are found among the buttons' children, including inactive ones, and
        // each must fit.
        Button[] resetButtons = { resetProfileBindingsButton, resetBindingsButton };
        foreach (Button resetButton in resetButtons)
        {
            Text label = resetButton.GetComponentInChildren<Text>(true);
            fits &= label != null && label.preferredWidth <= label.rectTransform.rect.width + 1f;
        }
        // Both rebind instruction variants are measured in the live hint box, then the saved hint
        // is written back.
        string hintBefore = rebindHintText.text;
        rebindHintText.text = RebindInstruction(RebindableAction.Revive, true, 10);
        bool gamepadHint = rebindHintText.preferredWidth <= rebindHintText.rectTransform.rect.width + 1f;
        rebindHintText.text = RebindInstruction(RebindableAction.Revive, false, 10);
        bool keyboardHint = rebindHintText.preferredWidth <= rebindHintText.rectTransform.rect.width + 1f;
        rebindHintText.text = hintBefore;
        fits &= gamepadHint && keyboardHint;
        bool switched = SettingsRebindProfileSwitches - switchesBefore == 2;

        // Assigning the field directly restores the profile without bumping the switch counter
        // past the two already checked.
        rebindProfileGamepad = original;
        RefreshRebindLabels();
        return keyboard && gamepad && switched && fitsKeyboard && fits;
    }

    /// <summary>
    /// Each row must be a LocalizedUiText whose source text is the action and binding labels, and
    /// whose rendered text is the translation of that source. It must also fit its width. When the
    /// panel is visible the row must be active with every rendered character visible, meaning
    /// nothing is truncated. The diagnostic string gets each row's rendered text, or "missing".
    /// </summary>
    public bool DevelopmentPhysicalBindingRows(out string diagnostic)
    {
        bool passed = true;
        diagnostic = string.Format(
            "visible={0} profile={1}", settingsVisible, SettingsRebindProfile);
        for (int index = 0; index < rebindTexts.Length; index++)
        {
            LocalizedUiText row = rebindTexts[index] as LocalizedUiText;
            string source = AscentInputRouter.ActionLabel((RebindableAction)index) +
                "  ·  " + AscentInputRouter.BindingLabel(
                    (RebindableAction)index, rebindProfileGamepad);
            passed &= row != null && row.text == source &&
                row.RenderedText == GameLocalization.TranslateUi(source) &&
                row.preferredWidth <= row.rectTransform.rect.width + 1f;
            if (settingsVisible)
                passed &= row != null && row.gameObject.activeInHierarchy &&
                    row.cachedTextGenerator.characterCountVisible == row.RenderedText.Length;
            diagnostic += string.Format(" row{0}={1}", index,
                row != null ? row.RenderedText : "missing");
        }
        return passed;
    }

    public bool DevelopmentProbeSettingsBindingResetSafety()
    {
        if (resetProfileBindingsButton == null || resetBindingsButton == null ||
            resetAllBindingsHold == null || AscentInputRouter.IsRebinding) return false;
        // && short-circuits, so the later probes do not run after a failure. The last check
        // requires the reset-all hold progress to be back near zero after cancellation.
        return AscentInputRouter.DevelopmentProbeProfileResetIsolation() &&
               AscentInputRouter.DevelopmentProbeAllResetRestore() &&
               HoldConfirmButton.DevelopmentProbeTiming() &&
               resetAllBindingsHold.DevelopmentProbeCancellation() &&
               SettingsResetAllHoldProgress <= 0.001f;
    }

    /// <summary>
    /// The label sits at (22, y) with size 105×28, and the slider at x 132, four units lower, with
    /// size 195×24; both are anchored top-left.
    /// </summary>
    private Slider CreateAudioSlider(
        Transform parent, string label, float y, float value, UnityEngine.Events.UnityAction<float> listener)
    {
        Text nameText = CreateText(label + " Label", parent, 17, TextAnchor.MiddleLeft, Color.white, true);
        nameText.text = label;
        SetAnchored(nameText.rectTransform, new Vector2(0f, 1f), new Vector2(22f, y),
            new Vector2(105f, 28f), new Vector2(0f, 1f));
        Slider slider = CreateSlider(label + " Volume", parent);
        SetAnchored(slider.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(132f, y - 4f),
            new Vector2(195f, 24f), new Vector2(0f, 1f));
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.value = value;
        // The value is set before the listener is added, so building the slider does not fire the
        // listener with its initial value.
        slider.onValueChanged.AddListener(listener);
        return slider;
    }
}
}
