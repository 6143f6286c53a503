/*
 * Runs four pieces of pause-time UI: gamepad focus routing between the pause footer and the party
 * panel, a two-step quit confirmation, a scripted pause/quit smoke run, and an on-screen notice
 * for gamepad disconnects and reconnects. The quit path runs RequestQuitGame, then
 * ConfirmQuitGame, then QuitAfterPresentation, with CancelQuitGame backing out; the shared flags
 * quitConfirmationVisible and quitRequested decide which of these calls may act. For controllers,
 * HandleGamepadConnectionChanged shows the notice and either pauses the game or arms a
 * neutral-input gate. Each call of UpdateControllerConnectionNotice runs that gate, rewrites the
 * body text and hides the panel once controllerConnectionVisibleUntil has passed.
 * LayoutControllerConnectionNotice sizes and places the panel so it avoids the status panel.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Wires explicit gamepad navigation between the pause footer buttons and the party panel.
        /// Nothing is rewired unless the party panel is shown and its ready button is active and
        /// interactable. Across the footer calls, the second and third arguments form a wraparound
        /// ring: uiScale, resume, settings, leave (only when available), quit, and back to uiScale.
        /// </summary>
        void ConfigurePartyPauseNavigation()
        {
            var allowPartyPanel = partyPanel != null && partyPanel.gameObject.activeInHierarchy && partyReadyButton.IsActive() && partyReadyButton.IsInteractable();
            if (!allowPartyPanel) return;
            // The lock and transfer buttons are only used as targets while they are active and
            // interactable; otherwise they are null, so the neighbour choices below skip them.
            var partyLock = allowPartyPanel && partyLockButton.IsActive() && partyLockButton.IsInteractable()
                ? partyLockButton : null;
            var partyTransfer = allowPartyPanel && partyTransferButton.IsActive() && partyTransferButton.IsInteractable()
                ? partyTransferButton : null;
            // Scans every kick button and keeps only usable ones. The first usable button becomes
            // firstPartyKick and each later one overwrites secondPartyKick. For example, with A
            // usable, B disabled, and C and D usable, first is A and second is D.
            Button firstPartyKick = null;
            Button secondPartyKick = null;
            foreach (var kickButton in partyKickButtons)
            {
                if (!kickButton.IsActive() || !kickButton.IsInteractable()) continue;
                if (firstPartyKick == null) firstPartyKick = kickButton; else secondPartyKick = kickButton;
            }
            // Whether leave is usable decides if settings and quit link through it or skip
            // straight to each other.
            var leaveAvailable = pauseLeaveButton.IsActive() && pauseLeaveButton.IsInteractable();

            // The fixed portrait footer, its left edge, and every party-row
            // Y coordinate remain intact. Only active controls at each fixed
            // coordinate participate; inactive Unity selectables may retain
            // stale neighbours as invisible routing scaffolding.
            SetExplicitNavigation(uiScaleButton, pauseQuitButton, resumeButton, null, partyReadyButton);
            SetExplicitNavigation(resumeButton, uiScaleButton, pauseSettingsButton, null, partyReadyButton);
            SetExplicitNavigation(pauseSettingsButton, resumeButton, leaveAvailable ? pauseLeaveButton : pauseQuitButton, null, partyReadyButton);
            SetExplicitNavigation(pauseLeaveButton, pauseSettingsButton, pauseQuitButton, null, partyReadyButton);
            SetExplicitNavigation(pauseQuitButton, leaveAvailable ? pauseLeaveButton : pauseSettingsButton, uiScaleButton, null, partyReadyButton);
            // The ready button's last neighbour falls back from lock to transfer to resume. Its
            // third target is the first kick row, or resume when there are no kick rows.
            SetExplicitNavigation(partyReadyButton, resumeButton, firstPartyKick != null ? firstPartyKick : resumeButton, resumeButton, partyLock != null ? partyLock : partyTransfer != null ? partyTransfer : resumeButton);
            if (partyLock != null) SetExplicitNavigation(partyLock, resumeButton, firstPartyKick != null ? firstPartyKick : resumeButton, partyReadyButton, partyTransfer != null ? partyTransfer : resumeButton);
            if (partyTransfer != null) SetExplicitNavigation(partyTransfer, resumeButton, firstPartyKick != null ? firstPartyKick : resumeButton, partyLock != null ? partyLock : partyReadyButton, resumeButton);
            // The kick rows chain downward, first to second, and the last usable row wraps back to
            // resume.
            if (firstPartyKick != null) SetExplicitNavigation(firstPartyKick, partyReadyButton, secondPartyKick != null ? secondPartyKick : resumeButton, resumeButton, partyReadyButton);
            if (secondPartyKick != null) SetExplicitNavigation(secondPartyKick, firstPartyKick, resumeButton, resumeButton, partyReadyButton);
        }
        /// <summary>
        /// Only acts while the pause menu is open and no confirmation or quit is already underway,
        /// so repeated presses cannot stack dialogs. The ready time uses unscaled time, so a paused
        /// time scale cannot freeze the 0.3 s delay.
        /// </summary>
        void RequestQuitGame()
        {
            if (!PauseMenuOpen || quitRequested || quitConfirmationVisible) return;
            quitConfirmationVisible = true;
            quitConfirmReadyAt = Time.unscaledTime + 0.3f;
            // A confirmation that exists for one frame is worse than no
            // confirmation. Keep the default response, cancel, immediately
            // interactive; the confirm response stays disabled briefly so a
            // finger that just emerged from deep combat cannot accept it.
            quitConfirmButton.interactable = false;
            // The text is built from an unsaved-progress warning, then a line that depends on the
            // session (private relay, any other active network session, or none), then an optional
            // line about the diagnostics delay, and finally the cancel keys.
            quitBodyText.text = "저장하지 않은 진행은 사라질 수 있습니다.\n" +
                (networkSession?.UsesPrivateRelay ?? false
                    ? "방장이 종료하면 모든 참가자의 방이 닫힙니다.\n"
                    : HasActiveNetworkSession()
                    ? "온라인 연결이 종료됩니다.\n방장 이양은 먼저 원정 나가기를 이용하세요.\n"
                    : "") +
                (TesterDiagnostics.AutomaticDeliveryEnabled
                    ? "진단 전송에 최대 8초가 걸릴 수 있습니다.\n" : "") +
                "ESC / B: 취소";
            RefreshPausePresentation();
            // The backdrop is activated and then moved to the last sibling, so it draws above
            // every other sibling under the same parent.
            quitBackdrop.gameObject.SetActive(true);
            quitBackdrop.SetAsLastSibling();
            // Cancel starts selected, so an immediate submit press backs out instead of quitting.
            EventSystem.current?.SetSelectedGameObject(quitCancelButton.gameObject);
            PcGamepadSupport.SuppressCombatForCurrentFrame();
        }
        void CancelQuitGame()
        {
            // The user has explicitly decided to stay. Closing it is not a
            // resume (holding an open pause in a dead end is friendlier than
            // silently unpausing during a death / victory screen), and it
            // must work even while the notice panel is still warming up.
            if (!quitConfirmationVisible || quitRequested) return;
            // Hides the dialog, refreshes the pause view and returns focus to the quit button that
            // opened it, so gamepad focus lands on a visible control.
            quitConfirmationVisible = false;
            quitBackdrop.gameObject.SetActive(false);
            RefreshPausePresentation();
            EventSystem.current?.SetSelectedGameObject(pauseQuitButton.gameObject);
            PcGamepadSupport.SuppressCombatForCurrentFrame();
        }

        void ConfirmQuitGame()
        {
            // A confirm that arrives before quitConfirmReadyAt is ignored. For example, after a
            // request at t=10.0, a confirm at 10.2 does nothing and one at 10.3 proceeds.
            if (!quitConfirmationVisible || quitRequested || Time.unscaledTime < quitConfirmReadyAt) return;
            // Setting quitRequested first turns later cancel and confirm calls into no-ops. Both
            // buttons are also disabled so the dialog cannot be dismissed while the quit is in
            // progress.
            quitRequested = true;
            quitCancelButton.interactable = false;
            quitConfirmButton.interactable = false;
            // The closing message depends on whether diagnostics are delivered automatically, only
            // stored on the device, or unavailable.
            quitBodyText.text = TesterDiagnostics.AutomaticDeliveryEnabled
                ? "종료 중…\n동의하신 진단 정보를 저장합니다.\n자동 전송에 최대 8초가 걸릴 수 있습니다.\n실패한 전송은 다음 동의 실행에서 재시도합니다."
                : TesterDiagnostics.IsAvailable ? "종료 중…\n동의하신 진단 정보를 기기에 저장합니다." : "종료 중…";
            // The UI combat block is never lifted here because the application exits next.
            PcGamepadSupport.SetUiCombatBlocked(true);
            PcGamepadSupport.SuppressCombatForCurrentFrame();
            StartCoroutine(QuitAfterPresentation());
        }

        /// <summary>
        /// Waits for the end of the current frame and then one more frame before quitting with exit
        /// code 0. This lets the shutdown message render before the process ends.
        /// </summary>
        IEnumerator QuitAfterPresentation()
        {
            // One complete presentation pass makes the notice visible
            // before the final diagnostic snapshot is serialized.
            yield return new WaitForEndOfFrame();
            yield return null;
            Application.Quit(0);
        }
        /// <summary>
        /// Runs the PauseQuitSmoke script one step at a time under a 100 s real-time watchdog. Any
        /// exception, or the watchdog firing, logs the current selection and frame, then quits with
        /// exit code 81.
        /// </summary>
        IEnumerator RunPauseQuitSmoke()
        {
            // The process is backgrounded by the harness immediately after
            // startup. Keep an ordinary desktop session active and bounded,
            // so this native probe cannot sleep forever in a headless runner.
            var savedInputSettings = InputSystem.settings;
            // A clone of the settings is edited instead of the shared asset. The finally block
            // puts the original back and destroys the clone.
            var probeInputSettings = Instantiate(savedInputSettings);
            probeInputSettings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;
            InputSystem.settings = probeInputSettings;
            var savedBackground = Application.runInBackground;
            // Running in the background is forced on so the coroutine keeps advancing while the
            // window is unfocused; the previous value is restored in finally.
            Application.runInBackground = true;
            try
            {
                var steps = PauseQuitSmoke();
                // The watchdog uses realtimeSinceStartup, so a paused or scaled time cannot
                // stretch the 100 s limit.
                var watchdog = Time.realtimeSinceStartup + 100f;
                while (true)
                {
                    bool more;
                    // Only MoveNext is inside the try, because C# forbids yield return inside a
                    // try block that has a catch clause. The step's yielded value is passed on
                    // outside it.
                    try
                    {
                        if (Time.realtimeSinceStartup > watchdog)
                            throw new InvalidOperationException("watchdog");
                        more = steps.MoveNext();
                    }
                    catch (Exception error)
                    {
                        Debug.LogError("[PauseQuitSmoke] FAIL " + error.Message +
                            " selected=" + EventSystem.current?.currentSelectedGameObject?.name +
                            " frame=" + Time.frameCount +
                            " delta=" + Time.unscaledDeltaTime);
                        Application.Quit(81);
                        yield break;
                    }
                    // Normal completion leaves the loop here, and the finally block restores the
                    // settings without quitting.
                    if (!more) break;
                    yield return steps.Current;
                }
            }
            finally
            {
                // Runs on normal completion and also on the failure path's yield break.
                InputSystem.settings = savedInputSettings;
                Application.runInBackground = savedBackground;
                Destroy(probeInputSettings);
            }
        }

        /// <summary>
        /// Simulates one key press. The key-down state is queued and held for two frames, then an
        /// empty state is queued to release it, followed by a 0.35 s real-time settle. A time of
        /// -1.0 stamps the event with the current input time.
        /// </summary>
        static IEnumerator PauseQuitKey(Keyboard device, Key key)
        {
            InputSystem.QueueStateEvent(device, new KeyboardState(key), -1.0);
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(device, default(KeyboardState), -1.0);
            yield return new WaitForSecondsRealtime(0.35f);
        }

        /// <summary>
        /// The gamepad variant holds the button for a single frame before releasing it, then waits
        /// the same 0.35 s real time.
        /// </summary>
        static IEnumerator PauseQuitPad(Gamepad device, UnityEngine.InputSystem.LowLevel.GamepadButton button)
        {
            InputSystem.QueueStateEvent(device, default(GamepadState).WithButton(button, true), -1.0);
            yield return null;
            InputSystem.QueueStateEvent(device, default(GamepadState), -1.0);
            yield return new WaitForSecondsRealtime(0.35f);
        }
        /// <summary>
        /// Builds the notice once: a 620×94 panel anchored top-centre, 26 units below the safe
        /// area, with a 7×76 accent strip on its left edge. The title is anchored to the top and
        /// the body to the bottom. Raycasts are disabled on the panel images so the notice never
        /// blocks clicks on the UI beneath it.
        /// </summary>
        void BuildControllerConnectionOverlay()
        {
            // A subdued PlayStation-blue surface is enough to separate device
            // loss from combat, warning, or victory iridescence. It does not
            // attempt an off-brand controller illustration.
            controllerConnectionPanel = CreatePanel("Controller Connection Notice", safeRoot,
                new Color(0.025f, 0.04f, 0.10f, 0.97f));
            SetAnchored(controllerConnectionPanel, new Vector2(0.5f, 1f), new Vector2(0f, -26f),
                new Vector2(620f, 94f), new Vector2(0.5f, 1f));
            controllerConnectionPanel.GetComponent<Image>().raycastTarget = false;
            var accent = CreatePanel("Connection Accent", controllerConnectionPanel,
                AccessibilitySettings.SemanticColor(SemanticColorPurpose.Safe));
            SetAnchored(accent, new Vector2(0f, .5f), new Vector2(5f, 0f), new Vector2(7f, 76f), new Vector2(0f, .5f));
            accent.GetComponent<Image>().raycastTarget = false;
            controllerConnectionTitleText = CreateText("Connection Title", controllerConnectionPanel,
                21, TextAnchor.MiddleCenter, Color.white, true);
            SetAnchored(controllerConnectionTitleText.rectTransform, new Vector2(.5f,1f), new Vector2(0f, -12f),
                new Vector2(580f, 30f), new Vector2(.5f,1f));
            controllerConnectionBodyText = CreateText("Connection Detail", controllerConnectionPanel,
                14, TextAnchor.MiddleCenter, new Color(.72f, .82f, .96f), true);
            SetAnchored(controllerConnectionBodyText.rectTransform, new Vector2(.5f,0f), new Vector2(0f, 12f),
                new Vector2(580f, 34f), new Vector2(.5f,0f));
        }
        /// <summary>
        /// Ignored on mobile and before the panel is built. Any rebind in progress is cancelled,
        /// and the session launcher is looked up lazily the first time it is needed. The keyboard
        /// fallback flag is reset so every connection change can offer that fallback again.
        /// </summary>
        void HandleGamepadConnectionChanged(bool connected, InputPromptScheme scheme, string displayName)
        {
            if (controllerConnectionPanel == null || Application.isMobilePlatform) return;
            AscentInputRouter.CancelRebind();
            PcGamepadSupport.SuppressCombatForCurrentFrame();
            networkSession ??= FindFirstObjectByType<NetworkSessionLauncher>();
            var onlineSessionActive = networkSession != null && networkSession.IsRunning;
            controllerConnectionPanel.gameObject.SetActive(true);
            controllerConnectionPanel.SetAsLastSibling();
            controllerFallbackAcknowledged = false;
            controllerNoticeConnected = connected;
            if (!connected)
            {
                // On disconnect, any reconnect gate is torn down and the notice stays up
                // indefinitely, until the keyboard fallback or a reconnect replaces it.
                RestoreReconnectNavigation();
                reconnectResumeDevice = null;
                reconnectResumeNeedsNeutral = false;
                ControllerDisconnectPresentations++;
                controllerConnectionTitleText.text = "컨트롤러 연결 끊김";
                controllerConnectionBodyText.text = onlineSessionActive ? "협동은 계속됩니다 · 키보드로 플레이하거나 다시 연결해 주세요" : "안전을 위해 일시정지했습니다 · 키보드로도 조작할 수 있습니다";
                controllerConnectionVisibleUntil = float.PositiveInfinity;
                // Auto-pauses only when offline and during live play: not already paused, not
                // choosing a hero, and not on a run-over or run-complete screen.
                // ControllerDisconnectPausedGame records whether the toggle actually left the game
                // paused.
                if (!onlineSessionActive && game != null && !game.IsPaused && !game.ChoosingHero && !game.IsRunOver && !game.IsRunComplete)
                {
                    game.TogglePause();
                    ControllerDisconnectPausedGame = game.IsPaused;
                }
            }
            else
            {
                // On reconnect, the neutral gate is armed only if the tracked gamepad resolves and
                // the game is paused or settings are open. This stops a button still held from a
                // moment earlier from acting on the menu.
                reconnectResumeDevice = InputSystem.GetDeviceById(PcGamepadSupport.TrackedGamepadDeviceId) as Gamepad;
                reconnectResumeNeedsNeutral = game != null && (game.IsPaused || settingsVisible) && reconnectResumeDevice != null;
                // In settings, UI navigation events are switched off so a held stick cannot move
                // focus. The null check keeps a repeated reconnect from overwriting the saved
                // original value.
                if (reconnectResumeNeedsNeutral && settingsVisible &&
                    EventSystem.current != null && reconnectNavigationSystem == null)
                {
                    reconnectNavigationSystem = EventSystem.current;
                    reconnectNavigationPreviouslyEnabled = reconnectNavigationSystem.sendNavigationEvents;
                    reconnectNavigationSystem.sendNavigationEvents = false;
                }
                ControllerReconnectPresentations++;
                controllerConnectionTitleText.text = scheme == InputPromptScheme.PlayStation ? "플레이스테이션 컨트롤러 재연결" : scheme == InputPromptScheme.SteamDeck ? "스팀 덱 조작 복구" : "컨트롤러 재연결";
                controllerConnectionBodyText.text = game != null && game.IsPaused ? "조작 복구 완료 · A/× 또는 Enter를 눌러 계속하세요" : "조작 복구 완료 · 컨트롤러 설정이 적용되었습니다";
                // A plain reconnect shows for 2.6 s. An armed gate keeps the notice up until
                // UpdateReconnectResumeGate releases it.
                controllerConnectionVisibleUntil = Time.unscaledTime + 2.6f;
                RefreshRebindLabels();
                if (reconnectResumeNeedsNeutral)
                {
                    controllerConnectionBodyText.text = settingsVisible ? "버튼을 놓고 스틱을 중앙으로 돌려주세요" : "A/×와 메뉴 버튼을 놓은 뒤 다시 눌러 계속하세요";
                    controllerConnectionVisibleUntil = float.PositiveInfinity;
                }
            }
        }
        /// <summary>
        /// Puts back the navigation flag saved on reconnect. It does nothing when nothing was
        /// saved, so repeated calls are harmless.
        /// </summary>
        void RestoreReconnectNavigation()
        {
            if (reconnectNavigationSystem == null) return;
            reconnectNavigationSystem.sendNavigationEvents = reconnectNavigationPreviouslyEnabled;
            reconnectNavigationSystem = null;
        }
        /// <summary>
        /// Releases the reconnect gate only after the tracked gamepad reports neutral input. If the
        /// tracked id now resolves to a different added and enabled gamepad, that device is
        /// followed and the title is refreshed for its scheme.
        /// </summary>
        void UpdateReconnectResumeGate()
        {
            if (!reconnectResumeNeedsNeutral) return;
            PcGamepadSupport.RefreshGamepadActivity();
            var current = InputSystem.GetDeviceById(PcGamepadSupport.TrackedGamepadDeviceId) as Gamepad;
            if (current != null && current.added && current.enabled && current != reconnectResumeDevice)
            {
                reconnectResumeDevice = current;
                controllerConnectionTitleText.text = PcGamepadSupport.ActiveScheme == InputPromptScheme.PlayStation ? "플레이스테이션 컨트롤러 재연결" : PcGamepadSupport.ActiveScheme == InputPromptScheme.SteamDeck ? "스팀 덱 조작 복구" : "컨트롤러 재연결";
            }
            var paused = game != null && (game.IsPaused || settingsVisible);
            // If the game is no longer paused, settings are closed, or the device has gone, the
            // gate is dropped and the notice lingers for 2.6 s.
            if (game == null || !paused || reconnectResumeDevice == null || !reconnectResumeDevice.added)
            {
                reconnectResumeNeedsNeutral = false;
                reconnectResumeDevice = null;
                RestoreReconnectNavigation();
                controllerConnectionVisibleUntil = Time.unscaledTime + 2.6f;
                return;
            }
            // The gate waits while the device sent no state this frame or while south or start is
            // held. It only clears on fresh input showing both released.
            var stale = !reconnectResumeDevice.wasUpdatedThisFrame ||
                IsReconnectButtonPressed(reconnectResumeDevice.buttonSouth) ||
                IsReconnectButtonPressed(reconnectResumeDevice.startButton);
            if (stale) return;
            if (settingsVisible)
            {
                // In settings the sticks must also be centred. A squared magnitude above 0.0625
                // means a deflection over 0.25; for example, (0.2, 0.2) gives 0.08 and still
                // blocks. Any pressed button on the device blocks as well.
                var sticks = reconnectResumeDevice.leftStick.ReadValue().sqrMagnitude > 0.0625f ||
                    reconnectResumeDevice.rightStick.ReadValue().sqrMagnitude > 0.0625f;
                if (sticks) return;
                foreach (var control in reconnectResumeDevice.allControls)
                    if (control is ButtonControl button && IsReconnectButtonPressed(button)) return;
            }
            reconnectResumeNeedsNeutral = false;
            reconnectResumeDevice = null;
            RestoreReconnectNavigation();
            controllerConnectionBodyText.text = settingsVisible ? "조작 복구 완료 · 설정을 변경할 수 있습니다" : "조작 복구 완료 · A/× 또는 Enter를 눌러 계속하세요";
            controllerConnectionVisibleUntil = Time.unscaledTime + 2.6f;
            PcGamepadSupport.SuppressCombatForCurrentFrame();
        }
        static bool IsReconnectButtonPressed(ButtonControl button) => button.IsValueConsideredPressed(button.ReadValue());
        /// <summary>
        /// The gate runs first so the body text below reflects any release that happened this
        /// frame. Any keyboard press while a reconnect is pending switches the notice to keyboard
        /// mode, but only once per notice.
        /// </summary>
        void UpdateControllerConnectionNotice()
        {
            UpdateReconnectResumeGate();
            if (controllerConnectionPanel == null || !controllerConnectionPanel.gameObject.activeSelf) return;
            if (PcGamepadSupport.IsGamepadReconnectPending && !controllerFallbackAcknowledged &&
                Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
                ShowControllerKeyboardFallback();
            RefreshControllerConnectionBody();
            // A deadline of positive infinity never passes, so disconnect notices and gated
            // notices stay until something sets a finite time.
            if (Time.unscaledTime >= controllerConnectionVisibleUntil) controllerConnectionPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Rewrites the body text from the current state each update, choosing among keyboard
        /// fallback, connected and disconnected messages. The development hold flag freezes
        /// whatever text is already there.
        /// </summary>
        void RefreshControllerConnectionBody()
        {
            if (developmentHoldControllerNoticeBody) return;
            if (controllerFallbackAcknowledged)
                controllerConnectionBodyText.text = settingsVisible ? "키보드로 설정을 변경할 수 있습니다 · 컨트롤러는 다시 연결해 주세요" : game != null && game.IsPaused ? "일시정지 중입니다 · Enter로 계속하거나 컨트롤러를 다시 연결해 주세요" : "키보드로 계속하세요 · 컨트롤러는 언제든 다시 연결할 수 있습니다";
            else if (controllerNoticeConnected)
                controllerConnectionBodyText.text = reconnectResumeNeedsNeutral ? settingsVisible ? "버튼을 놓고 스틱을 중앙으로 돌려주세요" : "A/×와 메뉴 버튼을 놓은 뒤 다시 눌러 계속하세요" : settingsVisible ? "조작 복구 완료 · 설정을 변경할 수 있습니다" : game != null && game.IsPaused ? "조작 복구 완료 · A/× 또는 Enter를 눌러 계속하세요" : "조작 복구 완료 · 컨트롤러 설정이 적용되었습니다";
            else controllerConnectionBodyText.text = settingsVisible ? "연결이 끊겼습니다 · 키보드로 설정을 변경할 수 있습니다" : game != null && game.IsPaused ? "일시정지 중입니다 · 키보드로 계속하거나 컨트롤러를 다시 연결해 주세요" : HasActiveNetworkSession() ? "협동은 계속됩니다 · 키보드로 플레이하거나 다시 연결해 주세요" : "컨트롤러를 다시 연결하거나 키보드로 조작해 주세요";
        }
        /// <summary>
        /// Acknowledges the keyboard fallback and shortens the notice to 2.2 s.
        /// </summary>
        void ShowControllerKeyboardFallback()
        {
            controllerFallbackAcknowledged = true;
            controllerConnectionTitleText.text = "키보드 조작 사용 중";
            controllerConnectionBodyText.text = "키보드로 계속하세요 · 컨트롤러는 언제든 다시 연결할 수 있습니다";
            controllerConnectionVisibleUntil = Time.unscaledTime + 2.2f;
        }
        /// <summary>
        /// Lifts the notice above the pause backdrop unless the quit dialog or a display
        /// confirmation is showing, so those dialogs stay on top.
        /// </summary>
        void LayoutControllerConnectionNotice()
        {
            if (controllerConnectionPanel == null || !controllerConnectionPanel.gameObject.activeInHierarchy) return;
            if (pauseBackdrop != null && pauseBackdrop.gameObject.activeInHierarchy &&
                !quitConfirmationVisible && !DesktopGraphicsSettings.DisplayConfirmationPending)
                controllerConnectionPanel.SetAsLastSibling();
            // Font sizes compensate for canvas scale, which is clamped to at least 0.1 to avoid
            // dividing by zero. At scale 0.5 the title is 36 and the body 28; at scale 1 the
            // minimums of 21 and 14 apply.
            var scale = Mathf.Max(.1f, controllerConnectionPanel.GetComponentInParent<Canvas>().scaleFactor);
            controllerConnectionTitleText.fontSize = Mathf.Max(21, Mathf.CeilToInt(18f / scale));
            controllerConnectionBodyText.fontSize = Mathf.Max(14, Mathf.CeilToInt(14f / scale));
            // Width is the safe area minus 44, but never more than 620 and never less than 1.
            var width = Mathf.Min(620f, Mathf.Max(1f, safeRoot.rect.width - 44f));
            var statusVisible = statusPanel != null && statusPanel.gameObject.activeInHierarchy;
            var statusBounds = statusVisible
                ? RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, statusPanel)
                : default(Bounds);
            var avoidsRoster = !settingsVisible && game != null && !game.IsPaused && statusVisible;
            // rosterWidth is the space to the right of the status panel, less a 182 right margin
            // and a 24 gap. For example, with a safe width of 1280, xMin 0 and status right edge
            // 400, it is 1280−182−424=674. Since that is at least 260, the width stays 620 and the
            // panel docks top-right at −182.
            var rosterWidth = statusVisible ? safeRoot.rect.width - 182f - (statusBounds.max.x - safeRoot.rect.xMin + 24f) : 0f;
            if (!avoidsRoster && rosterWidth >= 260f) width = Mathf.Min(width, rosterWidth);
            var innerWidth = Mathf.Max(1f, width - 40f);
            controllerConnectionTitleText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, innerWidth);
            controllerConnectionBodyText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, innerWidth);
            var titleHeight = Mathf.Max(30f, Mathf.Ceil(controllerConnectionTitleText.preferredHeight));
            var bodyHeight = Mathf.Max(34f, Mathf.Ceil(controllerConnectionBodyText.preferredHeight));
            controllerConnectionTitleText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, titleHeight);
            controllerConnectionBodyText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bodyHeight);
            // Text heights come from the rendered preferred heights, with floors of 30 and 34,
            // plus 30 for padding.
            var height = titleHeight + bodyHeight + 30f;
            if (avoidsRoster)
            {
                // During unpaused play with the status panel visible, the notice sits 24 below the
                // status panel's bottom-left corner. x is clamped to keep 22 of margin on each
                // side, and y is limited so the panel stays 12 above the safe area's bottom.
                var x = Mathf.Clamp(statusBounds.min.x - safeRoot.rect.xMin, 22f, Mathf.Max(22f, safeRoot.rect.width - width - 22f));
                var y = Mathf.Max(statusBounds.min.y - safeRoot.rect.yMax - 24f, -safeRoot.rect.height + height + 12f);
                SetAnchored(controllerConnectionPanel, new Vector2(0f, 1f), new Vector2(x, y),
                    new Vector2(width, height), new Vector2(0f, 1f));
            }
            else if (rosterWidth >= 260f)
                SetAnchored(controllerConnectionPanel, new Vector2(1f, 1f), new Vector2(-182f, -26f),
                    new Vector2(width, height), new Vector2(1f, 1f));
            else
                SetAnchored(controllerConnectionPanel, new Vector2(0.5f, 1f), new Vector2(0f, -26f),
                    new Vector2(width, height), new Vector2(0.5f, 1f));
        }
        /// <summary>
        /// Development check that runs the gamepad hotplug and prompt probes and then verifies the
        /// resulting notice. It expects exactly one new disconnect and one new reconnect
        /// presentation, a visible notice with reconnect wording, and a pause caused by the
        /// disconnect. It restores the starting pause state and returns false when the panel or
        /// game is missing.
        /// </summary>
        public bool DevelopmentProbeControllerHotplugPresentation()
        {
            // A real stable-index remove/transitional-id/add sequence must not
            // merely prompt. On PlayStation it must cross both semantic
            // promotion boundaries, then leave an ordinary pause fail-safe;
            // reconnection must not resume it.
            if (controllerConnectionPanel == null || game == null) return false;
            var beginDisconnects = ControllerDisconnectPresentations;
            var beginReconnects = ControllerReconnectPresentations;
            var wasPaused = game.IsPaused;
            if (wasPaused) game.TogglePause();
            ControllerDisconnectPausedGame = false;
            // The && short-circuits, so the prompt-family probe only runs if the hotplug probe
            // succeeds.
            var promptChanges = PcGamepadSupport.DevelopmentProbeHotplugTransitions() &&
                PcGamepadSupport.DevelopmentProbePromptFamilies();
            var disconnectPaused = game.IsPaused && ControllerDisconnectPausedGame;
            var presentationCount = ControllerDisconnectPresentations == beginDisconnects + 1 &&
                ControllerReconnectPresentations == beginReconnects + 1 &&
                ControllerConnectionNoticeVisible &&
                ControllerConnectionNoticeTitle.Contains("재연결") &&
                controllerConnectionBodyText.text.Contains("복구 완료");
            // Undoes the probe's pause only when the game started unpaused, so the final equality
            // check compares against the original state.
            if (!wasPaused && game.IsPaused) game.TogglePause();
            return promptChanges && presentationCount && disconnectPaused &&
                game.IsPaused == wasPaused;
        }
    }
}
