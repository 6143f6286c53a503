/*
 * Runs a scripted, frame-by-frame UI smoke test as a coroutine. It drives hero selection, the
 * Steam lobby browser, seed editing, the pause menu, settings, font notices, network mode and quit
 * confirmation, then plays briefly through one route and blessing choice and a result screen.
 * Input comes from a virtual keyboard and gamepad that the test adds itself, so no physical device
 * is needed. After each step it waits frames or unscaled seconds and asserts the result through
 * SmokeCheck, which counts passes in one SmokeCheckState passed by ref. Screenshots go to
 * DevelopmentStorageScope.PersistentPath, and the run ends by pressing A on the final quit button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Carries the running pass count and the UI instance through the coroutine. It is always
        /// passed by ref, because a by-value copy would drop the increments made inside SmokeCheck.
        /// </summary>
        private struct SmokeCheckState
        {
            /// <summary>
            /// Instance whose members SmokeOverlaps calls; it is set to this before the first
            /// check.
            /// </summary>
            public AscentRuntimeUi owner;
            /// <summary>
            /// Number of passed checks, printed in the READY and PASS log lines at the end of the
            /// run.
            /// </summary>
            public int checks;
        }

        /// <summary>
        /// A failed check throws with its label, which the pause-quit runner reports as FAIL and
        /// exits 81; a passed check is counted.
        /// </summary>
        private static void SmokeCheck(bool passed, string label, ref SmokeCheckState state)
        {
            if (!passed) throw new InvalidOperationException(label);
            // Counted only after the throw is skipped, so the reported count equals the checks
            // that actually passed.
            state.checks++;
        }

        /// <summary>
        /// The owner's safe-area overlap test, RectsOverlap.
        /// </summary>
        private static bool SmokeOverlaps(RectTransform first, RectTransform second, ref SmokeCheckState state)
            => state.owner.RectsOverlap(first, second);

        /// <summary>
        /// Steps must run in this order, because each section starts from the UI state the previous
        /// one left behind. For example, diagnostics are toggled on by F8 early and off again
        /// later. Waits use WaitForSecondsRealtime, since the pause menu sets Time.timeScale to 0
        /// and scaled waits would stall while it is open. The first failed SmokeCheck throws out of
        /// MoveNext, which ends the coroutine at that step.
        /// </summary>
        private IEnumerator PauseQuitSmoke()
        {
            // A local struct; its fields are assigned one by one before its first use by ref.
            SmokeCheckState state;
            state.owner = this;
            state.checks = 0;
            // Gives the scene two unscaled seconds to settle before the first assertion.
            yield return new WaitForSecondsRealtime(2f);

            // The run must use in-memory validation storage and start on hero selection, so
            // everything after it begins from the hero screen.
            SmokeCheck(DevelopmentStorageScope.InMemoryValidation && game.ChoosingHero, "isolated hero selection", ref state);
            // The role card at index 1 must show exact Korean stat and mastery text and no English
            // "MASTERY". The meta-progression header must begin with the expected Korean prefix
            // and hold a save-data version line.
            SmokeCheck(metaProgressionText.text.StartsWith("보관 파편 ", StringComparison.Ordinal) &&
                metaProgressionText.text.Contains("\n저장 데이터 v") &&
                roleCardTexts[1].text.Contains("체력 155  ·  공격 38") &&
                roleCardTexts[1].text.Contains("숙련 1") &&
                !roleCardTexts[1].text.Contains("MASTERY"),
                "hero selection progress and stats Korean", ref state);
            // Forces a layout rebuild so preferredHeight and rect.height below describe the
            // current text rather than last frame's.
            Canvas.ForceUpdateCanvases();
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All)
            {
                // The role Id, cast to int, indexes roleCardTexts, so the card order must match
                // the enum values. The text may overflow by at most 2 units: with a rect height of
                // 120, a preferredHeight up to 122 passes.
                SmokeCheck(roleCardTexts[(int)role.Id].preferredHeight <= roleCardTexts[(int)role.Id].rectTransform.rect.height + 2f,
                    string.Concat(role.DisplayName, " mastery unlock line fits"), ref state);
            }

            // Sets the flag and refreshes the network panel so the lobby browser is shown without
            // any button press.
            lobbyBrowserVisible = true;
            UpdateNetworkPanel();
            // Each Find uses ?. so a missing child leaves a null label, which then fails the check
            // below instead of raising a null reference here.
            Text lobbyBrowserTitle = lobbyBrowserPanel.Find("Lobby Browser Title")?.GetComponent<Text>();
            Text lobbyRefreshText = lobbyBrowserPanel.Find("Refresh Lobby Search/Label")?.GetComponent<Text>();
            Text lobbyCloseText = lobbyBrowserPanel.Find("Close Lobby Browser/Label")?.GetComponent<Text>();
            SmokeCheck(lobbyBrowserPanel.gameObject.activeSelf && lobbyBrowserTitle != null &&
                lobbyBrowserTitle.text == "Steam 균열 방 · 호환되는 버전만 표시" &&
                networkBrowseButton.GetComponentInChildren<Text>().text == "방 찾기" &&
                lobbyFilterText.text == "참가 가능" &&
                lobbyRefreshText != null && lobbyRefreshText.text == "새로고침" &&
                lobbyCloseText != null && lobbyCloseText.text == "닫기",
                "Steam lobby shell presents Korean labels", ref state);
            // Dereferences lobbyRefreshText and lobbyCloseText without null checks, which relies
            // on the previous check having thrown if either was null. A higher sibling index draws
            // later in Unity UI, so it appears on top.
            SmokeCheck(lobbyBrowserPanel.GetSiblingIndex() > heroPanel.GetSiblingIndex() &&
                lobbyRefreshText.gameObject.activeInHierarchy &&
                lobbyCloseText.gameObject.activeInHierarchy,
                "Steam lobby shell appears above hero selection", ref state);
            // One frame lets the panel switch settle before the hero panel is expected to be
            // hidden.
            yield return null;

            Canvas.ForceUpdateCanvases();
            SmokeCheck(!heroPanel.gameObject.activeSelf, "Steam lobby browser hides hero selection beneath it", ref state);
            // Called directly so focus moves into the browser now, without waiting for its regular
            // update.
            MaintainGamepadFocus();
            SmokeCheck(EventSystem.current.currentSelectedGameObject == lobbyFilterButton.gameObject &&
                lobbyFilterButton.navigation.selectOnRight == lobbyBrowserPanel.Find("Refresh Lobby Search")?.GetComponent<Button>() &&
                MenuSelectionLabel(lobbyFilterButton.name) == "방 검색 조건",
                "Steam lobby browser takes focus and offers explicit controller navigation", ref state);
            // Graphic.depth is only meaningful after a canvas rebuild, and a greater depth draws
            // later, above the hero panel's background image.
            SmokeCheck(lobbyBrowserPanel.GetComponent<Image>().depth > heroPanel.GetComponent<Image>().depth &&
                lobbyBrowserTitle.depth > heroPanel.GetComponent<Image>().depth &&
                lobbyRefreshText.depth > heroPanel.GetComponent<Image>().depth &&
                lobbyCloseText.depth > heroPanel.GetComponent<Image>().depth,
                "Steam lobby graphics render above hero selection after canvas rebuild", ref state);
            // A positive characterCountVisible means the text generator actually produced glyphs,
            // so a label that lays out but renders empty still fails.
            SmokeCheck(lobbyFilterText.cachedTextGenerator.characterCountVisible > 0 &&
                lobbyRefreshText.cachedTextGenerator.characterCountVisible > 0 &&
                lobbyCloseText.cachedTextGenerator.characterCountVisible > 0 &&
                lobbyFilterText.preferredHeight <= lobbyFilterText.rectTransform.rect.height &&
                lobbyRefreshText.preferredHeight <= lobbyRefreshText.rectTransform.rect.height &&
                lobbyCloseText.preferredHeight <= lobbyCloseText.rectTransform.rect.height,
                "Steam lobby button labels fit and render on Mac", ref state);
            // CaptureScreenshotAsTexture must run after rendering finishes, so the coroutine first
            // waits for the end of the frame.
            yield return new WaitForEndOfFrame();

            // CreateDirectory does nothing if the folder already exists, so the repeated calls
            // later are harmless.
            Directory.CreateDirectory(DevelopmentStorageScope.PersistentPath);
            // The returned texture belongs to the caller; it is encoded to PNG, written, then
            // destroyed to free it.
            Texture2D lobbyCapture = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, "steam-lobby-korean.png"), lobbyCapture.EncodeToPNG());
            Destroy(lobbyCapture);
            // Closes the browser by reversing the flag, then refreshes both panels so hero
            // selection and its first button get focus back.
            lobbyBrowserVisible = false;
            UpdateNetworkPanel();
            UpdateSetupPanels();
            SmokeCheck(heroPanel.gameObject.activeSelf && EventSystem.current.currentSelectedGameObject == firstHeroButton.gameObject,
                "hero selection and controller focus return after lobby browser closes", ref state);
            // Adds virtual devices so every later press is injected through PauseQuitKey and
            // PauseQuitPad rather than coming from real hardware.
            Keyboard pauseKeyboard = InputSystem.AddDevice<Keyboard>("PauseQuitKeyboard");
            Gamepad pauseGamepad = InputSystem.AddDevice<Gamepad>("PauseQuitGamepad");
            InputSystemUIInputModule pauseQuitInput = EventSystem.current.GetComponent<InputSystemUIInputModule>();
            // Restricts the UI actions asset to the two virtual devices, so input from any
            // connected physical device is ignored by the UI module during the test.
            pauseQuitInput.actionsAsset.devices = new InputDevice[] { pauseKeyboard, pauseGamepad };
            yield return new WaitForSecondsRealtime(0.5f);

            // Diagnostics start hidden; F8 toggles them, and they stay visible until the second F8
            // much later.
            SmokeCheck(!controllerDiagnosticsRoot.gameObject.activeSelf, "diagnostics hidden by default", ref state);
            yield return PauseQuitKey(pauseKeyboard, Key.F8);

            SmokeCheck(controllerDiagnosticsRoot.gameObject.activeSelf, "F8 explicitly shows diagnostics", ref state);
            // Saves the seed text so that, after a menu round trip, the test can prove the field
            // was neither changed nor cleared.
            string smokePreservedSeed = runSeedInput.text;
            // Selects the seed field and waits two frames. Selection alone must not start text
            // editing, or navigation would be trapped in the field.
            EventSystem.current.SetSelectedGameObject(runSeedInput.gameObject);
            yield return null;
            yield return null;

            SmokeCheck(!runSeedInput.isFocused, "selecting seed does not trap navigation in text editing", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadUp);

            SmokeCheck(EventSystem.current.currentSelectedGameObject != runSeedInput.gameObject, "D-pad exits selected non-editing field", ref state);
            // Reselects the field because the D-pad move above left it. The pad A press must then
            // start editing explicitly.
            EventSystem.current.SetSelectedGameObject(runSeedInput.gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(runSeedInput.isFocused, "A explicitly starts seed editing", ref state);
            // B while editing must end the edit without opening the pause menu, and must then
            // leave something other than an InputField selected.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.B);

            SmokeCheck(!runSeedInput.isFocused && !PauseMenuOpen, "B exits text editing without opening menu", ref state);
            SmokeCheck(EventSystem.current.currentSelectedGameObject?.GetComponent<InputField>() == null,
                "B restores a non-text selection", ref state);
            EventSystem.current.SetSelectedGameObject(runSeedInput.gameObject);
            // A re-enters editing, then Start must both end the edit and open the menu in one
            // press.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);

            SmokeCheck(PauseMenuOpen && !runSeedInput.isFocused, "menu button escapes seed editing and opens menu", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.B);

            SmokeCheck(!PauseMenuOpen && !runSeedInput.isFocused && runSeedInput.text == smokePreservedSeed,
                "menu return preserves seed without reactivating edit", ref state);
            EventSystem.current.SetSelectedGameObject(runSeedInput.gameObject);
            // Sends a synthetic left-click to the field to show that pointer input can still start
            // editing after the controller rules above.
            runSeedInput.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            yield return null;
            yield return null;

            SmokeCheck(runSeedInput.isFocused, "mouse can still edit seed", ref state);
            // Ends the mouse-started edit so the loop below begins from a non-editing state.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.B);

            // Repeats the whole round trip three times: open menu, go down to settings, A into
            // settings, Start out of settings, Start out of the menu. Then a left-stick nudge must
            // move focus off the seed field. Repeating catches state that only breaks on the
            // second or third pass.
            for (int pauseNavigationPasses = 0; pauseNavigationPasses < 3; pauseNavigationPasses += 1)
            {
                yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);
                SmokeCheck(PauseMenuOpen, "repeat menu opens after text edit", ref state);
                yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadDown);
                yield return PauseQuitPad(pauseGamepad, GamepadButton.A);
                SmokeCheck(settingsVisible, "repeat pad A opens settings", ref state);
                yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);
                SmokeCheck(!settingsVisible && PauseMenuOpen, "repeat menu button leaves settings", ref state);
                yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);
                SmokeCheck(!PauseMenuOpen && !PcGamepadSupport.IsUiCombatBlocked, "repeat menu button restores hero screen", ref state);
                EventSystem.current.SetSelectedGameObject(runSeedInput.gameObject);
                // Holds the left stick up for two frames, then queues a neutral state and waits
                // 0.35 s so the move registers without repeating.
                InputSystem.QueueStateEvent(pauseGamepad, new GamepadState { leftStick = Vector2.up });
                yield return null;
                yield return null;
                InputSystem.QueueStateEvent(pauseGamepad, default(GamepadState));
                yield return new WaitForSecondsRealtime(0.35f);
                SmokeCheck(EventSystem.current.currentSelectedGameObject != runSeedInput.gameObject && !runSeedInput.isFocused,
                    "analog navigation survives settings round trip", ref state);
            }

            EventSystem.current.SetSelectedGameObject(firstHeroButton.gameObject);
            // The -ascentMenuRepeatStress command-line flag shrinks the UI move-repeat delay and
            // rate to 0.001 s. A press that stays held then tries to repeat many times, and the
            // later wrap check proves only one step is taken.
            bool repeatStress = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMenuRepeatStress") >= 0;
            // Saved here and restored in the finally block. The finally block also runs if a check
            // inside the try throws, so the input module never keeps the stress values.
            float previousMenuRepeatDelay = pauseQuitInput.moveRepeatDelay, previousMenuRepeatRate = pauseQuitInput.moveRepeatRate;
            try
            {
                if (repeatStress) { pauseQuitInput.moveRepeatDelay = 0.001f; pauseQuitInput.moveRepeatRate = 0.001f; }
                // From the first hero button, each right press must move exactly one card. The
                // checks call index 1 Bram and index 2 Nox.
                yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);
                SmokeCheck(EventSystem.current.currentSelectedGameObject == heroCardButtons[1].gameObject,
                    "right selects Bram card", ref state);
                // The selected card must show its Outline as the visible focus marker.
                SmokeCheck(heroCardButtons[1].GetComponent<Outline>().enabled,
                    "Bram selection has visible outline", ref state);
                yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);
                SmokeCheck(EventSystem.current.currentSelectedGameObject == heroCardButtons[2].gameObject,
                    "right selects Nox card", ref state);
                if (repeatStress)
                {
                    // Only under stress does a third right press run; from the last card it must
                    // wrap to the first hero button.
                    yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);
                    SmokeCheck(EventSystem.current.currentSelectedGameObject == firstHeroButton.gameObject,
                        "one stress pulse wraps to Lumi exactly once", ref state);
                    Debug.Log("[PauseQuitSmoke] repeatStress=True threeSingleStepMoves=True");
                }
            }
            finally
            {
                pauseQuitInput.moveRepeatDelay = previousMenuRepeatDelay;
                pauseQuitInput.moveRepeatRate = previousMenuRepeatRate;
            }

            // Puts focus on the panel itself, which is not a Selectable. A D-pad press must then
            // recover focus onto an active Selectable.
            EventSystem.current.SetSelectedGameObject(heroPanel.gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);

            SmokeCheck(EventSystem.current.currentSelectedGameObject?.GetComponent<Selectable>()?.IsActive() == true,
                "non-selectable focus is recovered", ref state);
            // For each of five focus targets, the selection frame and prompt must appear. Each
            // waits a frame plus the end of the frame so the marker has followed the new
            // selection.
            foreach (Selectable focusTarget in new Selectable[] { firstHeroButton, difficultyButtons[0], runSeedInput, showcaseOpenButton, hubOpenButton })
            {
                EventSystem.current.SetSelectedGameObject(focusTarget.gameObject);
                yield return null;
                yield return new WaitForEndOfFrame();
                SmokeCheck(menuSelectionFrame.gameObject.activeSelf && menuSelectionPromptRoot.gameObject.activeSelf,
                    string.Concat("selection marker visible for ", focusTarget.name), ref state);
            }
            // The button index is cast to ExpeditionDifficultyId, so buttons must be ordered by
            // enum value from 0. Each label must equal that value's Korean name and fit its box.
            for (int difficulty = 0; difficulty < difficultyButtons.Length; difficulty += 1)
            {
                Text difficultyLabel = difficultyButtons[difficulty].GetComponentInChildren<Text>();
                SmokeCheck(difficultyLabel != null &&
                    difficultyLabel.text == ExpeditionDifficultyCatalog.KoreanName((ExpeditionDifficultyId)difficulty) &&
                    MobileTextFits(difficultyLabel),
                    string.Concat("hero difficulty button shows Korean name ", difficulty.ToString()), ref state);
            }
            EventSystem.current.SetSelectedGameObject(showcaseOpenButton.gameObject);
            yield return null;
            yield return new WaitForEndOfFrame();

            // The prompt for the showcase button must contain its Korean action name and the A
            // hint.
            SmokeCheck(menuSelectionPrompt.text.Contains("캐릭터 보기") && menuSelectionPrompt.text.Contains("A: 실행"),
                "showcase selection is readable in Korean", ref state);
            Directory.CreateDirectory(DevelopmentStorageScope.PersistentPath);
            // CaptureScreenshot writes the file at the end of the frame; the following yield keeps
            // the UI unchanged until then.
            ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath, "controller-showcase-focus.png"));
            yield return null;

            // Snapshots three diagnostic counters. One A press must raise each by exactly 1, which
            // catches a submit handled twice or a click without a raw submit.
            int clicksBeforeShowcase = diagnosticClicks;
            int submitRawBeforeShowcase = diagnosticSubmitRaw;
            int submitActionBeforeShowcase = diagnosticSubmitAction;
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(showcaseVisible && showcasePanel.gameObject.activeInHierarchy, "A opens selected showcase through UI", ref state);
            SmokeCheck(diagnosticClicks == clicksBeforeShowcase + 1 && diagnosticSubmitRaw == submitRawBeforeShowcase + 1 &&
                diagnosticSubmitAction == submitActionBeforeShowcase + 1,
                "raw A UI submit and button execution each observed once", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.B);

            SmokeCheck(!showcaseVisible && heroPanel.gameObject.activeInHierarchy, "B returns from showcase to hero", ref state);
            // With internet mode toggled on, the room and voice controls appear in their idle
            // state. A second A at the same button later turns it back off.
            EventSystem.current.SetSelectedGameObject(internetModeButton.gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(networkSession.UsesPrivateRelay && internetRoomRoot.gameObject.activeInHierarchy,
                "internet toggle shows idle room and voice controls", ref state);
            // The cast with as yields null if the placeholder is not a Text, and the null check
            // then fails the check.
            Text roomCodePlaceholder = networkAddressInput.placeholder as Text;
            SmokeCheck(roomCodePlaceholder != null && roomCodePlaceholder.text == "방 코드 입력" && MobileTextFits(roomCodePlaceholder),
                "internet room code placeholder is Korean", ref state);
            // MenuSelectionLabel maps these object names to Korean labels; the host prompt below
            // must contain no English "Host".
            SmokeCheck(MenuSelectionLabel("Switch Lumi") == "루미로 변경" &&
                MenuSelectionLabel("Switch Bram") == "브람으로 변경" &&
                MenuSelectionLabel("Switch Nox") == "녹스로 변경" &&
                MenuSelectionLabel("Accept Invite") == "초대 수락",
                "role switch and invitation selection names are Korean", ref state);
            EventSystem.current.SetSelectedGameObject(networkHostButton.gameObject);
            yield return null;
            yield return new WaitForEndOfFrame();

            SmokeCheck(menuSelectionPromptRoot.gameObject.activeInHierarchy && menuSelectionPrompt.text.Contains("방 만들기") &&
                !menuSelectionPrompt.text.Contains("Host"),
                "network host selection prompt is Korean", ref state);
            ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath, "controller-network-host-focus.png"));
            yield return new WaitForEndOfFrame();

            // Even while not interactable, the leave button's prompt label must match its
            // on-screen text.
            SmokeCheck(!networkLeaveButton.IsInteractable() && SelectedActionLabel(networkLeaveButton) == networkLeaveText.text,
                "disabled network leave keeps its current Korean action name", ref state);
            // Saves the current size to restore after cycling through five windowed sizes. They
            // include a 4:3 and an ultra-wide size, and each gets 0.6 unscaled seconds plus a
            // rebuild before the overlap checks.
            Vector2Int coopResolution = new Vector2Int(Screen.width, Screen.height);
            foreach (Vector2Int resolution in new Vector2Int[] {
                new Vector2Int(960, 540), new Vector2Int(1280, 720), new Vector2Int(1280, 800),
                new Vector2Int(1024, 768), new Vector2Int(1720, 720) })
            {
                Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                Canvas.ForceUpdateCanvases();
                yield return null;
                yield return new WaitForEndOfFrame();
                // SmokeOverlaps returns true on overlap, so each check requires false: the prompt,
                // the diagnostics, the session controls and the voice controls must each stay
                // clear of the panel they are paired with here.
                SmokeCheck(!SmokeOverlaps(menuSelectionPromptRoot, internetRoomRoot, ref state) &&
                    !SmokeOverlaps(controllerDiagnosticsRoot, internetRoomRoot, ref state),
                    string.Concat("voice controls clear with diagnostics at ", resolution.ToString()), ref state);
                SmokeCheck(!SmokeOverlaps(networkPanel, heroPanel, ref state) && !SmokeOverlaps(internetModeRoot, heroPanel, ref state),
                    string.Concat("session controls clear of hero at ", resolution.ToString()), ref state);
                SmokeCheck(!SmokeOverlaps(internetRoomRoot, heroPanel, ref state),
                    string.Concat("voice controls clear of hero at ", resolution.ToString()), ref state);
                // Only at 960×540 must the hero panel be scaled to at least 1.14 and moved above
                // centre, making room for the coop controls beneath it.
                if (resolution.x == 960 && resolution.y == 540)
                {
                    SmokeCheck(heroPanel.localScale.x >= 1.14f && heroPanel.anchoredPosition.y > 0f,
                        "compact desktop hero selection is enlarged above coop controls", ref state);
                    ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath, "controller-coop-compact.png"));
                }
            }
            Screen.SetResolution(coopResolution.x, coopResolution.y, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);
            // This F8 hides the diagnostics shown earlier, so the clean capture can be taken; the
            // next F8 shows them again for the diagnostics capture.
            yield return PauseQuitKey(pauseKeyboard, Key.F8);

            SmokeCheck(!controllerDiagnosticsRoot.gameObject.activeSelf &&
                !SmokeOverlaps(menuSelectionPromptRoot, internetRoomRoot, ref state),
                "F8 hides diagnostics and retains non-overlapping prompt", ref state);
            ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath, "controller-coop-clean.png"));
            yield return null;
            yield return PauseQuitKey(pauseKeyboard, Key.F8);

            ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath, "controller-coop-diagnostics.png"));
            yield return null;

            // Second A on the internet toggle, switching back to local mode.
            EventSystem.current.SetSelectedGameObject(internetModeButton.gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(!networkSession.UsesPrivateRelay && !internetRoomRoot.gameObject.activeInHierarchy,
                "internet toggle restores local mode without connecting or recording", ref state);
            // NetworkNoticeForDisplay maps known raw notices to Korean text and returns an unknown
            // one unchanged, as the last case shows. PrivateRelayStatusForDisplay either maps a
            // failure notice or, for the connected notice, joins a Korean prefix with the passed
            // status. The raw connection state is left untouched.
            SmokeCheck(networkStatusText.text == "로컬 / Steam 협동" &&
                NetworkNoticeForDisplay("CREATING STEAM LOBBY") == "Steam 방 만드는 중" &&
                NetworkNoticeForDisplay("CHECKING STEAM LOBBY") == "Steam 방 확인 중" &&
                NetworkNoticeForDisplay("JOINING STEAM LOBBY") == "Steam 방 참가 중" &&
                NetworkNoticeForDisplay("LEFT NETWORK SESSION") == "방에서 나옴" &&
                NetworkNoticeForDisplay("REJOINING LAST SESSION") == "이전 방 재참가 중" &&
                NetworkNoticeForDisplay("INTERNET CONNECTION FAILED · CREATE OR JOIN A NEW ROOM") == "인터넷 연결 실패" &&
                NetworkNoticeForDisplay("INTERNET ROOM CLOSED / CONNECTION LOST") == "인터넷 방 연결 끊김" &&
                PrivateRelayStatusForDisplay("INTERNET CONNECTION FAILED · CREATE OR JOIN A NEW ROOM", "연결 안 됨") == "인터넷 연결 실패" &&
                PrivateRelayStatusForDisplay("INTERNET ROOM CLOSED / CONNECTION LOST", "연결 안 됨") == "인터넷 방 연결 끊김" &&
                PrivateRelayStatusForDisplay("PRIVATE INTERNET · HOST LEAVING CLOSES ROOM", "연결됨") == "인터넷 협동 · 연결됨" &&
                NetworkNoticeForDisplay("UNRECOGNIZED STATUS") == "UNRECOGNIZED STATUS",
                "common session notices are Korean in the UI without changing raw connection state", ref state);
            EventSystem.current.SetSelectedGameObject(heroCardButtons[1].gameObject);
            Directory.CreateDirectory(DevelopmentStorageScope.PersistentPath);
            yield return new WaitForEndOfFrame();

            ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath, "controller-hero-focus.png"));
            yield return null;

            // Disables the pause action so Start must open and close the menu through the
            // raw-button fallback; the action is re-enabled once those checks pass.
            AscentInputRouter.DevelopmentSetPauseActionEnabled(false);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);

            SmokeCheck(PauseMenuOpen, "raw MENU opens when pause action is unavailable", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadDown);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(settingsVisible, "raw MENU fallback still allows settings", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);

            SmokeCheck(!settingsVisible && PauseMenuOpen, "raw MENU leaves settings when pause action is unavailable", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);

            SmokeCheck(!PauseMenuOpen, "raw MENU returns to hero when pause action is unavailable", ref state);
            AscentInputRouter.DevelopmentSetPauseActionEnabled(true);
            yield return PauseQuitKey(pauseKeyboard, Key.Escape);

            SmokeCheck(PauseMenuOpen && pauseBackdrop.gameObject.activeInHierarchy, "ESC opens hero menu", ref state);
            SmokeCheck(EventSystem.current.currentSelectedGameObject == resumeButton.gameObject, "resume initially selected", ref state);
            // In solo play the leave button is hidden, so settings navigates straight down to
            // quit.
            SmokeCheck(!pauseLeaveButton.gameObject.activeSelf && pauseSettingsButton.navigation.selectOnDown == pauseQuitButton,
                "solo navigation skips network leave", ref state);
            string capturePath = DevelopmentStorageScope.PersistentPath;
            Directory.CreateDirectory(capturePath);
            ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "pause-menu.png"));
            yield return new WaitForEndOfFrame();
            yield return null;

            // At 960×540 the pause panel must be scaled to at least 1.24. Its bounds are computed
            // in safeRoot's local space, so both corners are tested against safeRoot.rect.
            Vector2Int pauseResolution = new Vector2Int(Screen.width, Screen.height);
            Screen.SetResolution(960, 540, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);

            // Each resize is followed by ApplySafeArea so safeRoot matches the new screen before
            // bounds are measured.
            ApplySafeArea();
            Canvas.ForceUpdateCanvases();
            Bounds pauseBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, pausePanel);
            SmokeCheck(Screen.width == 960 && Screen.height == 540 && pausePanel.localScale.x >= 1.24f &&
                safeRoot.rect.Contains(pauseBounds.min) && safeRoot.rect.Contains(pauseBounds.max),
                "compact desktop pause menu enlarges within the safe area", ref state);
            ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "pause-menu-compact.png"));
            yield return new WaitForEndOfFrame();

            Screen.SetResolution(pauseResolution.x, pauseResolution.y, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);

            ApplySafeArea();
            // From resume, one down press reaches settings and Enter opens it over the menu, whose
            // backdrop is hidden.
            yield return PauseQuitKey(pauseKeyboard, Key.DownArrow);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == pauseSettingsButton.gameObject, "keyboard moves to settings", ref state);
            yield return PauseQuitKey(pauseKeyboard, Key.Enter);

            SmokeCheck(settingsVisible && !pauseBackdrop.gameObject.activeSelf, "settings opens above paused menu", ref state);
            // Index 1 of graphicsSettingTexts is not checked. The others must equal the
            // DesktopGraphicsSettings labels and contain no English "ULTRA" or "BORDERLESS".
            SmokeCheck(graphicsSettingTexts[0].text == DesktopGraphicsSettings.QualityLabel &&
                graphicsSettingTexts[2].text == DesktopGraphicsSettings.DisplayLabel &&
                graphicsSettingTexts[3].text == DesktopGraphicsSettings.VSyncLabel &&
                graphicsSettingTexts[4].text == DesktopGraphicsSettings.MsaaLabel &&
                !graphicsSettingTexts[0].text.Contains("ULTRA") &&
                !graphicsSettingTexts[2].text.Contains("BORDERLESS") &&
                MobileTextFits(graphicsSettingTexts[0]) &&
                MobileTextFits(graphicsSettingTexts[2]),
                "desktop graphics setting values use readable Korean labels", ref state);
            ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "settings-korean.png"));
            yield return new WaitForEndOfFrame();
            yield return null;

            // Checks three small windowed sizes. At each the settings panel must be framed, scaled
            // to at least 1.2, and keep the two longest labels within their boxes.
            Vector2Int settingsResolution = new Vector2Int(Screen.width, Screen.height);
            foreach (Vector2Int resolution in new Vector2Int[] {
                new Vector2Int(960, 540), new Vector2Int(1024, 576), new Vector2Int(1100, 620) })
            {
                Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                ApplySafeArea();
                Canvas.ForceUpdateCanvases();
                SmokeCheck(Screen.width == resolution.x && Screen.height == resolution.y && SettingsPanelFramed &&
                    SettingsResponsiveScale >= 1.2f && MobileTextFits(graphicsSettingTexts[0]) &&
                    MobileTextFits(graphicsSettingTexts[2]),
                    string.Concat("compact desktop graphics settings enlarge and fit at ", resolution.ToString()), ref state);
                if (resolution.x == 960 && resolution.y == 540)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "settings-korean-compact.png"));
                    yield return new WaitForEndOfFrame();
                }
            }
            Screen.SetResolution(settingsResolution.x, settingsResolution.y, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);

            ApplySafeArea();
            // Keyboard and then pad each open font notices and close them. Closing must return
            // focus to the same button without leaving settings.
            EventSystem.current.SetSelectedGameObject(fontNoticesButton.gameObject);
            yield return PauseQuitKey(pauseKeyboard, Key.Enter);

            SmokeCheck(FontNoticesVisible && settingsVisible, "keyboard opens font notices without leaving settings", ref state);
            yield return PauseQuitKey(pauseKeyboard, Key.Escape);

            SmokeCheck(!FontNoticesVisible && settingsVisible &&
                EventSystem.current.currentSelectedGameObject == fontNoticesButton.gameObject,
                "font notice Escape restores settings focus without closing settings", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(FontNoticesVisible && settingsVisible, "pad opens font notices without leaving settings", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.B);

            SmokeCheck(!FontNoticesVisible && settingsVisible &&
                EventSystem.current.currentSelectedGameObject == fontNoticesButton.gameObject,
                "font notice pad back restores settings focus without closing settings", ref state);
            // Presses Escape while a slider is selected, and it must still close settings back to
            // the pause menu.
            EventSystem.current.SetSelectedGameObject(masterVolumeSlider.gameObject);
            yield return PauseQuitKey(pauseKeyboard, Key.Escape);

            SmokeCheck(!settingsVisible && PauseMenuOpen && pauseBackdrop.gameObject.activeSelf, "settings back returns to menu", ref state);
            // Two down presses must land on quit; with leave hidden this matches the resume,
            // settings, quit order checked above.
            yield return PauseQuitKey(pauseKeyboard, Key.DownArrow);
            yield return PauseQuitKey(pauseKeyboard, Key.DownArrow);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == pauseQuitButton.gameObject, "keyboard reaches quit", ref state);
            yield return PauseQuitKey(pauseKeyboard, Key.Enter);

            // Enter on quit opens only the confirmation. Cancel must be selected by default and
            // show its outline.
            SmokeCheck(quitConfirmationVisible && !quitRequested, "keyboard opens confirmation without exit", ref state);
            SmokeCheck(EventSystem.current.currentSelectedGameObject == quitCancelButton.gameObject, "cancel is safe default", ref state);
            SmokeCheck(quitCancelButton.GetComponent<Outline>().enabled, "selected controller/keyboard button has visible focus outline", ref state);
            // Repeats the compact 960×540 check for the confirmation panel and restores the
            // earlier size afterwards.
            Vector2Int quitResolution = new Vector2Int(Screen.width, Screen.height);
            Screen.SetResolution(960, 540, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);

            ApplySafeArea();
            Canvas.ForceUpdateCanvases();
            Bounds quitBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, quitConfirmationPanel);
            SmokeCheck(Screen.width == 960 && Screen.height == 540 && quitConfirmationPanel.localScale.x >= 1.24f &&
                safeRoot.rect.Contains(quitBounds.min) && safeRoot.rect.Contains(quitBounds.max) &&
                MobileTextFits(quitBodyText) &&
                EventSystem.current.currentSelectedGameObject == quitCancelButton.gameObject,
                "compact desktop quit confirmation is readable with cancel as default", ref state);
            ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "quit-confirmation-compact.png"));
            yield return new WaitForEndOfFrame();

            Screen.SetResolution(quitResolution.x, quitResolution.y, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);

            ApplySafeArea();
            // While the confirmation is open, combat input must report blocked and the pause
            // backdrop must be hidden.
            SmokeCheck(PcGamepadSupport.IsUiCombatBlocked && !pauseBackdrop.gameObject.activeSelf, "confirmation blocks underlying input", ref state);
            yield return PauseQuitKey(pauseKeyboard, Key.Escape);

            SmokeCheck(!quitConfirmationVisible && PauseMenuOpen && !quitRequested, "ESC cancels without resuming", ref state);
            // Opening and confirming in the same frame must not set quitRequested, so the input
            // that opened the dialog cannot also confirm it.
            RequestQuitGame();
            ConfirmQuitGame();
            SmokeCheck(!quitRequested, "opening input cannot immediately confirm", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.B);

            SmokeCheck(!quitConfirmationVisible && PauseMenuOpen, "controller B cancels confirmation", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);

            // After the menu closes, focus must be empty or outside the pause panel.
            SmokeCheck(!PauseMenuOpen && !PcGamepadSupport.IsUiCombatBlocked, "controller MENU returns to hero screen", ref state);
            SmokeCheck(EventSystem.current.currentSelectedGameObject == null ||
                !EventSystem.current.currentSelectedGameObject.transform.IsChildOf(pausePanel),
                "closing menu restores underlying focus", ref state);
            // A on the hero card the checks call Bram starts a run. The loop waits up to 15
            // unscaled seconds for the intro; if the deadline passes, the check that follows
            // fails.
            EventSystem.current.SetSelectedGameObject(heroCardButtons[1].gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            float heroIntroDeadline = Time.realtimeSinceStartup + 15f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < heroIntroDeadline)
                yield return null;
            yield return new WaitForSecondsRealtime(0.5f);

            SmokeCheck(!game.ChoosingHero && !game.IsHeroIntroPlaying, "Bram expedition starts", ref state);
            // Iterates a copy of game.Enemies, so the loop is unaffected if dealing damage changes
            // that collection. The ?. skips the objective call when no controller exists.
            foreach (EnemyAgent enemy in new List<EnemyAgent>(game.Enemies))
                enemy.TakeDamage(100000f, default(NetworkDamageKind), 0, default(Vector3));
            FindFirstObjectByType<EncounterObjectiveController>()?.DevelopmentCompleteMenuObjective();
            // Waits up to 10 unscaled seconds for route choice, then one frame and the frame end
            // so the marker and diagnostics have updated.
            float routeDeadline = Time.realtimeSinceStartup + 10f;
            while (!game.ChoosingRoute && Time.realtimeSinceStartup < routeDeadline)
                yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();

            SmokeCheck(game.ChoosingRoute && game.RouteOptions.Length == 2, "scripted room clear opens two real route choices", ref state);
            SmokeCheck(menuSelectionFrame.gameObject.activeSelf && controllerDiagnosticsText.text.Contains("ROUTE"),
                "route selection marker and diagnostics visible", ref state);
            EventSystem.current.SetSelectedGameObject(firstRouteButton.gameObject);
            // Up from the first route must not leave the row, and right must reach the second
            // route.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadUp);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == firstRouteButton.gameObject, "route up cannot escape to HUD", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == routeButtons[1].gameObject, "right selects second route", ref state);
            // Moves focus onto the HUD pause button; within two frames route selection must pull
            // it back to the first route.
            EventSystem.current.SetSelectedGameObject(pauseButton.gameObject);
            yield return null;
            yield return null;

            SmokeCheck(EventSystem.current.currentSelectedGameObject == firstRouteButton.gameObject,
                "route restores focus from background HUD", ref state);
            // With the second slot hidden, ConfigureChoiceRow must link the single visible button
            // to itself both ways. The slot is then restored and the row relinked.
            routeButtons[1].gameObject.SetActive(false);
            ConfigureChoiceRow(routeButtons, null);
            SmokeCheck(firstRouteButton.navigation.selectOnRight == firstRouteButton &&
                firstRouteButton.navigation.selectOnLeft == firstRouteButton,
                "single route skips hidden slot", ref state);
            routeButtons[1].gameObject.SetActive(true);
            ConfigureChoiceRow(routeButtons, null);
            // Right moves to the second route button, which must correspond to RouteOptions[1] for
            // the room-type check below.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);

            var chosenRouteType = game.RouteOptions[1].Type;
            // The click counter must rise by exactly 1 from the A press, proving the route runs
            // once.
            int routeClicks = diagnosticClicks;
            ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "controller-route-focus.png"));
            yield return null;
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            // Choosing a route must advance to wave 2, enter the chosen room type and show
            // blessing choices.
            SmokeCheck(!game.ChoosingRoute && game.Wave == 2 && game.CurrentRoom.Type == chosenRouteType &&
                game.Player.ShowUpgradeChoices,
                "A confirms selected route and opens blessings", ref state);
            SmokeCheck(diagnosticClicks == routeClicks + 1 && menuSelectionFrame.gameObject.activeSelf,
                "route executes once and blessing marker survives", ref state);
            // Checks that navigation moves between the blessing row and the role-switch buttons
            // and back. blessingButtons[1] must correspond to BlessingOffers[1].
            EventSystem.current.SetSelectedGameObject(firstUpgradeButton.gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == blessingButtons[1].gameObject, "right selects second blessing", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadDown);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == roleSwitchButtons[1].gameObject, "blessing row reaches role switch", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadUp);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == blessingButtons[1].gameObject, "role switch returns to blessing row", ref state);
            var offeredBlessing = game.BlessingOffers[1];
            int blessingStacksBefore = game.Player.GetBlessingStacks(offeredBlessing.Id);
            ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "controller-blessing-focus.png"));
            yield return null;
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            // Exactly one blessing stack is added and the room transition starts.
            SmokeCheck(!game.Player.ShowUpgradeChoices && game.IsRoomTransitioning &&
                game.Player.GetBlessingStacks(offeredBlessing.Id) == blessingStacksBefore + 1,
                "A applies one blessing and starts portal", ref state);
            // Waits up to 10 unscaled seconds until the transition has ended and the new room has
            // enemies.
            float portalDeadline = Time.realtimeSinceStartup + 10f;
            while ((game.IsRoomTransitioning || game.Enemies.Count == 0) && Time.realtimeSinceStartup < portalDeadline)
                yield return null;
            SmokeCheck(!game.IsRoomTransitioning && game.Wave == 2 && game.Enemies.Count > 0,
                "next room spawns after UI route and blessing decisions", ref state);
            // Ends the run through a development hook so the result screen appears.
            game.DevelopmentCompleteNetworkRunForSmoke();
            yield return null;
            yield return new WaitForEndOfFrame();

            SmokeCheck(resultPanel.gameObject.activeInHierarchy && menuSelectionFrame.gameObject.activeSelf,
                "result screen has selection marker", ref state);
            // A on restart must return to hero selection; A on the card at index 1 starts a fresh
            // run, again waiting up to 15 s for the intro.
            EventSystem.current.SetSelectedGameObject(restartButton.gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(game.ChoosingHero && !game.IsRunComplete, "result A starts new hero selection", ref state);
            EventSystem.current.SetSelectedGameObject(heroCardButtons[1].gameObject);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            heroIntroDeadline = Time.realtimeSinceStartup + 15f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < heroIntroDeadline)
                yield return null;
            SmokeCheck(!game.ChoosingHero && !game.IsHeroIntroPlaying, "new expedition starts after result confirmation", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);

            // Pausing solo combat must set Time.timeScale to 0.
            SmokeCheck(game.IsPaused && PauseMenuOpen && Time.timeScale == 0f, "controller MENU freezes solo combat", ref state);
            // Position and attack count are recorded here. After pad presses in the menu they must
            // be unchanged, so the presses cannot reach combat.
            Vector3 pausedPlayerPosition = game.Player.transform.position;
            var pausedAttacksUsed = game.Player.AttacksUsed;
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadDown);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadDown);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == pauseQuitButton.gameObject, "controller reaches quit", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(quitConfirmationVisible && game.Player.AttacksUsed == pausedAttacksUsed &&
                Vector3.Distance(pausedPlayerPosition, game.Player.transform.position) < 0.001f,
                "A opens confirmation without combat leakage", ref state);
            // B cancels the confirmation but the game stays paused; Start then resumes and must
            // restore time and input.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.B);

            SmokeCheck(!quitConfirmationVisible && game.IsPaused && Time.timeScale == 0f, "cancel preserves combat pause", ref state);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);

            SmokeCheck(!game.IsPaused && Time.timeScale > 0f && !PcGamepadSupport.IsUiCombatBlocked,
                "resume restores time and inputs", ref state);
            // Reopens the menu and walks down to quit again for the final confirmation.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.Start);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadDown);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadDown);
            yield return PauseQuitPad(pauseGamepad, GamepadButton.A);

            SmokeCheck(quitConfirmationVisible && quitConfirmButton.interactable, "final confirmation ready", ref state);
            ScreenCapture.CaptureScreenshot(Path.Combine(capturePath, "quit-confirmation.png"));
            yield return new WaitForEndOfFrame();
            yield return null;
            // Right moves from the default cancel to the confirm button.
            yield return PauseQuitPad(pauseGamepad, GamepadButton.DpadRight);

            SmokeCheck(EventSystem.current.currentSelectedGameObject == quitConfirmButton.gameObject, "controller selects final quit", ref state);
            // The READY line is logged with the pass count before the final press.
            Debug.Log(string.Format("[PauseQuitSmoke] READY checks={0} inMemory=True finalAction=GamepadA path={1}", state.checks, capturePath));
            // Queues A held down directly rather than through PauseQuitPad, then waits two frames
            // for it to be processed.
            InputSystem.QueueStateEvent(pauseGamepad, default(GamepadState).WithButton(GamepadButton.A, true));
            yield return null;
            yield return null;

            // Both buttons must become non-interactable once quitRequested is set, so a repeated
            // press cannot act again.
            SmokeCheck(quitRequested && !quitConfirmButton.interactable && !quitCancelButton.interactable,
                "one-shot exit requested by A", ref state);
            Debug.Log(string.Format("[PauseQuitSmoke] PASS checks={0} actualQuitButton=True diagnosticsFinalizedByNormalLifecycle=True", state.checks));
        }
    }
}
