/*
 * Builds and runs four overlay pieces of the runtime UI: a scrollable font-notices dialog, the
 * internet co-op mode bar with its room-code and voice panel, the UI language picker, and the
 * tester diagnostics consent screen, plus a few development hooks. Each Build method creates its
 * widgets once under safeRoot, wires the button listeners and leaves the overlay hidden. The
 * per-frame Update methods then set visibility from game and menu flags, refresh labels, and move
 * overlays to the end of the sibling order so they draw on top. Most handlers and close paths call
 * PcGamepadSupport.SuppressCombatForCurrentFrame for the frame in which they act.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Creates a full-screen dark backdrop that holds a centred 860×660 panel. Showing or
        /// hiding the backdrop is what FontNoticesVisible and CloseFontNotices act on, and it
        /// starts hidden. The panel size matches the divisors that UpdateFontNoticesLayout uses to
        /// scale it.
        /// </summary>
        void BuildFontNoticesPanel()
        {
            fontNoticesBackdrop = CreatePanel("Font Notices Backdrop", safeRoot,
                new Color(0f, 0f, 0f, 0.88f));
            Stretch(fontNoticesBackdrop, 0f);

            fontNoticesPanel = CreatePanel("Font Notices Panel", fontNoticesBackdrop,
                new Color(0.035f, 0.045f, 0.09f, 1f));
            SetAnchored(fontNoticesPanel, new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(860f, 660f), new Vector2(0.5f, 0.5f));

            Text title = CreateText("Title", fontNoticesPanel,
                25, TextAnchor.MiddleLeft, Color.white, true);
            title.text = "글꼴 고지";
            SetAnchored(title.rectTransform, new Vector2(0f, 1f),
                new Vector2(24f, -16f), new Vector2(500f, 40f), new Vector2(0f, 1f));

            Text note = CreateText("Original Text Note", fontNoticesPanel,
                16, TextAnchor.MiddleLeft, new Color(0.72f, 0.8f, 0.94f), true);
            note.text = "원문 고지 · 번역하지 않음";
            SetAnchored(note.rectTransform, new Vector2(0f, 1f),
                new Vector2(24f, -60f), new Vector2(790f, 30f), new Vector2(0f, 1f));

            RectTransform viewport = CreatePanel("Viewport", fontNoticesPanel,
                new Color(0.015f, 0.022f, 0.05f, 1f));
            SetAnchored(viewport, new Vector2(0.5f, 1f), new Vector2(0f, -104f),
                new Vector2(812f, 472f), new Vector2(0.5f, 1f));
            // RectMask2D clips the body text to the viewport. The same object is both the
            // ScrollRect and its viewport, with the body text as its content.
            viewport.gameObject.AddComponent<RectMask2D>();
            fontNoticesScroll = viewport.gameObject.AddComponent<ScrollRect>();
            fontNoticesScroll.viewport = viewport;
            fontNoticesScroll.horizontal = false;
            fontNoticesScroll.vertical = true;
            // With inertia off and Clamped movement, the content stays inside the viewport's
            // bounds, and a position set by ScrollFontNotices is not followed by leftover drift.
            fontNoticesScroll.inertia = false;
            fontNoticesScroll.movementType = ScrollRect.MovementType.Clamped;
            fontNoticesScroll.scrollSensitivity = 45f;

            fontNoticesBody = CreateText("Original Font Notices", viewport,
                18, TextAnchor.UpperLeft, new Color(0.92f, 0.94f, 1f), false);
            fontNoticesBody.font = AscentUiFonts.Body;
            // Rich text is off, so the notice text is drawn literally, angle brackets included.
            fontNoticesBody.supportRichText = false;
            // The body is a raycast target, so drag and wheel events over the text can reach the
            // ScrollRect on its parent.
            fontNoticesBody.raycastTarget = true;
            fontNoticesBody.horizontalOverflow = HorizontalWrapMode.Wrap;
            fontNoticesBody.verticalOverflow = VerticalWrapMode.Overflow;
            // The body is anchored across the top edge with 12-unit side insets and its pivot at
            // the top. It grows downward from the top of the viewport, and ScrollFontNotices reads
            // its height.
            RectTransform bodyRect = fontNoticesBody.rectTransform;
            bodyRect.anchorMin = new Vector2(0f, 1f);
            bodyRect.anchorMax = Vector2.one;
            bodyRect.pivot = new Vector2(0.5f, 1f);
            bodyRect.anchoredPosition = Vector2.zero;
            bodyRect.offsetMin = new Vector2(12f, 0f);
            bodyRect.offsetMax = new Vector2(-12f, 0f);
            fontNoticesScroll.content = bodyRect;

            Button up = CreateButton("Font Notices Up", fontNoticesPanel,
                new Color(0.17f, 0.3f, 0.48f, 1f), out Text upLabel);
            upLabel.text = "위로 스크롤";
            Button down = CreateButton("Font Notices Down", fontNoticesPanel,
                new Color(0.17f, 0.3f, 0.48f, 1f), out Text downLabel);
            downLabel.text = "아래로 스크롤";
            fontNoticesCloseButton = CreateButton("Close Font Notices", fontNoticesPanel,
                new Color(0.26f, 0.3f, 0.44f, 1f), out Text closeLabel);
            closeLabel.text = "닫기";

            // The three buttons sit 18 units above the bottom at x = (i − 1) × 252, which gives
            // −252, 0 and +252. The navigation neighbours wrap around: for i = 0 the previous
            // target is index 2 and the next is index 1, while the other two slots point back at
            // the button itself.
            Button[] buttons = { up, down, fontNoticesCloseButton };
            for (int i = 0; i < buttons.Length; i++)
            {
                SetAnchored(buttons[i].GetComponent<RectTransform>(),
                    new Vector2(0.5f, 0f), new Vector2((i - 1) * 252f, 18f),
                    new Vector2(234f, 48f), new Vector2(0.5f, 0f));
                LocalizedUiText.ConfigureCompactButtonLabel(
                    buttons[i].GetComponentInChildren<Text>(), 14, 18, 4f);
                SetExplicitNavigation(buttons[i], buttons[i], buttons[i],
                    buttons[(i + 2) % 3], buttons[(i + 1) % 3]);
            }
            // In a ScrollRect, a vertical normalized position of 1 is the top, so the up button
            // passes +1 and the down button passes −1.
            up.onClick.AddListener(() => ScrollFontNotices(1f));
            down.onClick.AddListener(() => ScrollFontNotices(-1f));
            fontNoticesCloseButton.onClick.AddListener(CloseFontNotices);
            fontNoticesBackdrop.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each step moves by 85% of the viewport height, expressed as a fraction of the scrollable
        /// range. For example, with a body of 1200 and a viewport of 472, the range is 728 and a
        /// step is 472 × 0.85 / 728 ≈ 0.551. One step down from the top (1) lands at 0.449, and a
        /// second step is clamped to 0. When the text fits, the range is 0 or less and the method
        /// returns before dividing.
        /// </summary>
        void ScrollFontNotices(float direction)
        {
            float scrollable = fontNoticesBody.rectTransform.rect.height
                - fontNoticesScroll.viewport.rect.height;
            if (scrollable <= 0f)
                return;
            // Stops any drag velocity so the position set next is not overwritten by motion
            // already under way.
            fontNoticesScroll.StopMovement();
            fontNoticesScroll.verticalNormalizedPosition = Mathf.Clamp01(
                fontNoticesScroll.verticalNormalizedPosition + direction
                * fontNoticesScroll.viewport.rect.height * 0.85f / scrollable);
            PcGamepadSupport.SuppressCombatForCurrentFrame();
        }

        /// <summary>
        /// Does nothing when the dialog is already hidden. After hiding it, focus goes back to
        /// fontNoticesButton while settings are still open; otherwise the selection is cleared.
        /// </summary>
        void CloseFontNotices()
        {
            if (!FontNoticesVisible) return;
            fontNoticesBackdrop.gameObject.SetActive(false);
            EventSystem.current?.SetSelectedGameObject(settingsVisible
                ? fontNoticesButton.gameObject : null);
            PcGamepadSupport.SuppressCombatForCurrentFrame();
        }

        /// <summary>
        /// Scale = min(1.25, (width − 40) / 860, (height − 40) / 660), using the safe-area size.
        /// For a 1920×1080 safe root that is min(1.25, 2.186, 1.576) = 1.25. For 1280×720 it is
        /// min(1.25, 1.442, 1.030) ≈ 1.03. This keeps a 20-unit margin on each side and caps
        /// enlargement at 1.25.
        /// </summary>
        void UpdateFontNoticesLayout()
        {
            if (!FontNoticesVisible) return;
            fontNoticesPanel.localScale = Vector3.one * Mathf.Min(
                1.25f,
                (safeRoot.rect.width - 40f) / 860f,
                (safeRoot.rect.height - 40f) / 660f);
            fontNoticesBackdrop.SetAsLastSibling();
        }

        /// <summary>
        /// Returns false when the dialog is hidden, or when it is force-closed because settings
        /// closed or a quit was requested. Otherwise it returns true, including in the frame where
        /// Menu, Escape or the gamepad east button closes the dialog.
        /// </summary>
        bool UpdateFontNoticesInput()
        {
            if (!FontNoticesVisible) return false;
            if (!settingsVisible || quitRequested)
            {
                CloseFontNotices();
                return false;
            }
            if (MenuPressed()
                || Keyboard.current?.escapeKey.wasPressedThisFrame == true
                || PcGamepadSupport.PollActiveGamepad()?.buttonEast.wasPressedThisFrame
                == true)
                CloseFontNotices();
            return true;
        }

        /// <summary>
        /// Builds two panels. One is a mode bar at the top left with the internet co-op toggle and
        /// a hint. The other is a room panel at the bottom right with the room code, a copy button,
        /// voice status and three voice buttons; it starts hidden.
        /// </summary>
        void BuildInternetControls()
        {
            internetModeRoot = CreatePanel("Internet Mode", safeRoot,
                new Color(0.025f, 0.035f, 0.1f, 0.9f));
            SetAnchored(internetModeRoot, new Vector2(0f, 1f),
                new Vector2(22f, -110f), new Vector2(936f, 48f), new Vector2(0f, 1f));
            internetModeButton = CreateButton("Internet Mode Toggle", internetModeRoot,
                new Color(0.12f, 0.32f, 0.4f), out internetModeText);
            SetAnchored(internetModeButton.GetComponent<RectTransform>(),
                new Vector2(0f, 0.5f), new Vector2(8f, 0f),
                new Vector2(228f, 34f), new Vector2(0f, 0.5f));
            // Finds the session launcher lazily, then asks it to switch relay mode. Input fields
            // change only when UsePrivateRelay reports success. In private mode the address field
            // is emptied and limited to 32 characters. In direct mode it is filled with the
            // loopback address and the limit is 0, which InputField treats as unlimited.
            internetModeButton.onClick.AddListener(() =>
            {
                if (networkSession == null)
                    networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                if (networkSession != null
                    && networkSession.UsePrivateRelay(!networkSession.UsesPrivateRelay))
                {
                    networkAddressInput.text = networkSession.UsesPrivateRelay
                        ? string.Empty : "127.0.0.1";
                    networkAddressInput.characterLimit = networkSession.UsesPrivateRelay
                        ? 32 : 0;
                }
            });
            Text hint = CreateText("Private Internet Hint", internetModeRoot, 13,
                TextAnchor.MiddleLeft, Color.white, true);
            hint.text = "방 만들기 → 방 코드 복사 → 친구가 코드 입력 후 참가";
            SetAnchored(hint.rectTransform, new Vector2(0f, 0.5f), new Vector2(250f, 0f),
                new Vector2(675f, 36f), new Vector2(0f, 0.5f));

            internetRoomRoot = CreatePanel("Internet Room and Voice", safeRoot,
                new Color(0.025f, 0.035f, 0.1f, 0.96f));
            SetAnchored(internetRoomRoot, new Vector2(1f, 0f), new Vector2(-22f, 88f),
                new Vector2(510f, 156f), new Vector2(1f, 0f));
            internetRoomText = CreateText("Room Code", internetRoomRoot, 15,
                TextAnchor.MiddleLeft, Color.white, true);
            SetAnchored(internetRoomText.rectTransform, new Vector2(0f, 1f),
                new Vector2(12f, -6f), new Vector2(384f, 40f), new Vector2(0f, 1f));
            internetCopyButton = CreateButton("Copy Private Room", internetRoomRoot,
                new Color(0.18f, 0.34f, 0.45f), out Text copyText);
            copyText.text = "복사";
            SetAnchored(internetCopyButton.GetComponent<RectTransform>(),
                new Vector2(1f, 1f), new Vector2(-10f, -10f),
                new Vector2(90f, 32f), new Vector2(1f, 1f));
            // Copies to the system clipboard only when a room code exists. A missing session or
            // relay yields null here and nothing is copied.
            internetCopyButton.onClick.AddListener(() =>
            {
                string code = networkSession?.PrivateRelay?.RoomCode;
                if (!string.IsNullOrEmpty(code))
                    GUIUtility.systemCopyBuffer = code;
            });

            voiceStatusText = CreateText("Private Voice Status", internetRoomRoot, 13,
                TextAnchor.MiddleLeft, new Color(0.72f, 0.86f, 1f), true);
            SetAnchored(voiceStatusText.rectTransform, new Vector2(0f, 1f),
                new Vector2(12f, -46f), new Vector2(488f, 52f), new Vector2(0f, 1f));
            voiceEnableButton = CreateButton("Enable Private Microphone", internetRoomRoot,
                new Color(0.18f, 0.32f, 0.3f), out voiceEnableText);
            SetAnchored(voiceEnableButton.GetComponent<RectTransform>(),
                Vector2.zero, new Vector2(12f, 12f), new Vector2(164f, 40f), Vector2.zero);
            // Each voice button suppresses combat for the frame before calling into voiceChat.
            // UpdateInternetControls adds that component only while private mode is on.
            voiceEnableButton.onClick.AddListener(() =>
            {
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                voiceChat.ToggleMicrophone();
            });
            voiceDeviceButton = CreateButton("Next Microphone", internetRoomRoot,
                new Color(0.18f, 0.25f, 0.38f), out Text deviceText);
            deviceText.text = "마이크 선택";
            SetAnchored(voiceDeviceButton.GetComponent<RectTransform>(),
                Vector2.zero, new Vector2(184f, 12f), new Vector2(150f, 40f), Vector2.zero);
            voiceDeviceButton.onClick.AddListener(() =>
            {
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                voiceChat.NextDevice();
            });
            voiceListenButton = CreateButton("Mute Voice Playback", internetRoomRoot,
                new Color(0.18f, 0.25f, 0.38f), out voiceListenText);
            SetAnchored(voiceListenButton.GetComponent<RectTransform>(),
                Vector2.zero, new Vector2(342f, 12f), new Vector2(156f, 40f), Vector2.zero);
            voiceListenButton.onClick.AddListener(() =>
            {
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                voiceChat.TogglePlayback();
            });
            internetRoomRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs every frame, once the game and the mode bar exist. The placeholder text is assigned
        /// only when it differs, so an unchanged value is not written again each frame.
        /// </summary>
        void UpdateInternetControls()
        {
            if (game == null || internetModeRoot == null)
                return;
            if (networkSession == null)
                networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            bool privateMode = networkSession?.UsesPrivateRelay == true;
            if (networkAddressInput?.placeholder is Text placeholder)
            {
                string placeholderText = privateMode ? "방 코드 입력" : "호스트 주소 입력";
                if (placeholder.text != placeholderText)
                    placeholder.text = placeholderText;
            }
            // The mode bar is shown only on non-mobile platforms during hero selection, and only
            // while the hub, showcase, settings and pause overlays are all closed.
            internetModeRoot.gameObject.SetActive(!Application.isMobilePlatform
                && game.ChoosingHero && !hubVisible && !showcaseVisible
                && !settingsVisible && !PauseMenuOpen);
            // The mode toggle is disabled while a session is running, connecting or reconnecting,
            // so the relay mode cannot change under a live connection.
            internetModeButton.interactable = networkSession != null
                && !networkSession.IsRunning && !networkSession.IsConnectionPending
                && !networkSession.IsReconnecting;
            internetModeText.text = privateMode ? "인터넷 협동 켜짐"
                : "인터넷 협동 켜기";
            // The room panel needs private mode and an existing player, with no settings, pause
            // menu, upgrade choice or route choice on screen.
            internetRoomRoot.gameObject.SetActive(privateMode && !settingsVisible
                && !PauseMenuOpen && game.Player != null
                && !game.Player.ShowUpgradeChoices && !game.ChoosingRoute);
            if (!privateMode)
                return;
            if (voiceChat == null)
                voiceChat = gameObject.AddComponent<PrivateVoiceChat>();
            PrivateRelayTransport relay = networkSession.PrivateRelay;
            string code = relay?.RoomCode;
            // Until the relay has a room code, the text shows the relay's status line. Once a code
            // exists, it shows the code followed by a second-line notice.
            internetRoomText.text = string.IsNullOrEmpty(code)
                ? "인터넷 협동 · " + relay?.DisplayStatus
                : "방 코드: " + code + "\n방장이 나가면 방이 닫힙니다.";
            internetCopyButton.interactable = !string.IsNullOrEmpty(code);
            // The microphone button stays usable while the user has the microphone on, so it can
            // be switched off, and it can be switched on only once the relay reports Ready. Device
            // cycling is disabled while the microphone is on.
            voiceEnableButton.interactable = voiceChat.EnabledByUser || relay?.Ready == true;
            voiceEnableText.text = voiceChat.EnabledByUser ? "마이크 끄기" : "마이크 켜기";
            voiceListenText.text = voiceChat.MutedPlayback ? "음성 듣기" : "음성 음소거";
            voiceStatusText.text = voiceChat.Status + " · " + voiceChat.SelectedDevice
                + "\n마이크 켜기: 방 참가자에게 음성 전송 동의 · 녹음 안 함";
            voiceDeviceButton.interactable = !voiceChat.EnabledByUser;
        }

        /// <summary>
        /// Maps exactly four languages to their selection labels. Any other enum value throws
        /// ArgumentOutOfRangeException, and so does LanguageChoiceSelectionPrompt, which calls this
        /// method first.
        /// </summary>
        public static string LanguageChoiceSelectionLabel(GameLanguage language) =>
            language switch
            {
                GameLanguage.Korean => "한국어로 표시",
                GameLanguage.English => "영어로 표시",
                GameLanguage.Japanese => "일본어로 표시",
                GameLanguage.Spanish => "스페인어로 표시",
                _ => throw new ArgumentOutOfRangeException(nameof(language))
            };
        public static string LanguageChoiceSelectionPrompt(
            GameLanguage language, InputPromptScheme scheme, bool mobile) =>
            FormatSelectionPrompt(
                LanguageChoiceSelectionLabel(language), false, scheme, mobile);

        /// <summary>
        /// Places a caption button at the top-right corner. Clicking it toggles a 202-unit-high
        /// list of choices anchored just below it. When the list opens, focus moves to the first
        /// button in the list.
        /// </summary>
        void BuildLanguagePicker()
        {
            languageButton = CreateButton("UI Language", safeRoot,
                new Color(0.12f, 0.22f, 0.36f, 0.98f), out languageCaption);
            SetAnchored(languageButton.GetComponent<RectTransform>(),
                Vector2.one, new Vector2(-22f, -14f),
                new Vector2(440f, 42f), Vector2.one);
            languageCaption.fontSize = 17;
            languageCaption.resizeTextForBestFit = true;
            languageCaption.resizeTextMinSize = 12;
            languageCaption.resizeTextMaxSize = 17;
            ((LocalizedUiText)languageCaption).AlwaysUseCjkFont = true;
            languageButton.onClick.AddListener(() =>
            {
                languageOptionsVisible = !languageOptionsVisible;
                languageOptions.gameObject.SetActive(languageOptionsVisible);
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                if (languageOptionsVisible)
                    EventSystem.current?.SetSelectedGameObject(
                        languageOptions.GetComponentInChildren<Button>().gameObject);
            });

            languageOptions = CreatePanel("Language Choices", safeRoot,
                new Color(0.02f, 0.045f, 0.1f, 1f));
            SetAnchored(languageOptions, Vector2.one, new Vector2(-22f, -62f),
                new Vector2(440f, 202f), Vector2.one);
            Button[] choices = new Button[4];
            for (int i = 0; i < choices.Length; i++)
            {
                // (GameLanguage)i maps indices 0–3 directly to enum values, so the list order
                // follows the enum's numeric order. Because language is declared inside the loop,
                // each click handler captures its own value.
                GameLanguage language = (GameLanguage)i;
                Button option = choices[i] = CreateButton(
                    "Language " + GameLocalization.Code(language), languageOptions,
                    new Color(0.14f, 0.26f, 0.4f, 1f), out Text label);
                label.text = GameLocalization.NativeName(language);
                label.font = AscentUiFonts.Japanese;
                label.fontSize = 19;
                ((LocalizedUiText)label).AlwaysUseCjkFont = true;
                // The row top is at −8 − i × 48: −8, −56, −104 and −152. With a height of 42, the
                // last row ends at −194, inside the 202-unit panel.
                SetAnchored(option.GetComponent<RectTransform>(), new Vector2(0.5f, 1f),
                    new Vector2(0f, -8f - i * 48f), new Vector2(420f, 42f), new Vector2(0.5f, 1f));
                // Select(language, true) returns false when the choice could not be stored. The
                // caption then shows its this-run-only note until a later selection succeeds. The
                // list closes and focus returns to the caption button.
                option.onClick.AddListener(() =>
                {
                    languageSaveFailed = !GameLocalization.Select(
                        language, true);
                    languageOptionsVisible = false;
                    languageOptions.gameObject.SetActive(false);
                    RefreshLanguageCaption();
                    PcGamepadSupport.SuppressCombatForCurrentFrame();
                    EventSystem.current?.SetSelectedGameObject(
                        languageButton.gameObject);
                });
            }
            // Up and down wrap through the list: from index 0, up goes to (0 + 3) % 4 = 3, and
            // from index 3, down goes to 0. The remaining two targets point back at the button
            // itself.
            for (int i = 0; i < choices.Length; i++)
                SetExplicitNavigation(choices[i], choices[(i + 3) % 4],
                    choices[(i + 1) % 4], choices[i], choices[i]);
            languageOptions.gameObject.SetActive(false);
            RefreshLanguageCaption();
        }

        /// <summary>
        /// The caption shows a fixed multilingual prefix plus the current language's native name.
        /// Then, in priority order, it adds a translated this-run-only note if saving failed, a
        /// translated preview note for any language other than Korean, or nothing for Korean.
        /// captionLanguage records which language the caption was built for.
        /// </summary>
        void RefreshLanguageCaption()
        {
            captionLanguage = GameLocalization.Current;
            languageCaption.text = "Language / 言語 / Idioma: "
                + GameLocalization.NativeName(GameLocalization.Current)
                + (languageSaveFailed
                    ? " (" + GameLocalization.TranslateUi("이번 실행만 적용") + ")"
                    : GameLocalization.Current == GameLanguage.Korean
                        ? "" : " (" + GameLocalization.TranslateUi("미리보기") + ")");
            languageCaption.font = AscentUiFonts.Japanese;
        }

        /// <summary>
        /// Rebuilds the caption whenever the current language has changed since the last build. The
        /// picker is available during hero selection, in settings or on the consent screen, and
        /// never once a quit is requested. Becoming unavailable also resets languageOptionsVisible,
        /// so the list stays closed until it is clicked again.
        /// </summary>
        void UpdateLanguagePicker()
        {
            if (languageButton == null)
                return;
            if (captionLanguage != GameLocalization.Current)
                RefreshLanguageCaption();
            bool available = game != null
                && (game.ChoosingHero || settingsVisible || TesterConsentVisible)
                && !quitRequested;
            languageButton.gameObject.SetActive(available);
            if (!available)
                languageOptionsVisible = false;
            languageOptions.gameObject.SetActive(available && languageOptionsVisible);
            if (!available)
                return;
            // Escape or the gamepad east button closes an open list and returns focus to the
            // caption button.
            if (languageOptionsVisible
                && (Keyboard.current?.escapeKey.wasPressedThisFrame == true
                    || PcGamepadSupport.ActiveGamepad?.buttonEast.wasPressedThisFrame
                    == true))
            {
                languageOptionsVisible = false;
                languageOptions.gameObject.SetActive(false);
                EventSystem.current?.SetSelectedGameObject(
                    languageButton.gameObject);
                PcGamepadSupport.SuppressCombatForCurrentFrame();
            }
            // Both elements are moved to the end of the sibling order every frame, with the list
            // after the button, so an open list draws above everything else under safeRoot.
            languageButton.transform.SetAsLastSibling();
            if (languageOptionsVisible)
                languageOptions.SetAsLastSibling();
        }

        /// <summary>
        /// Opens the pause menu only if it is closed, because TogglePauseMenu would otherwise close
        /// it.
        /// </summary>
        public void DevelopmentOpenLocalizationPause()
        {
            if (!PauseMenuOpen)
                TogglePauseMenu();
        }

        /// <summary>
        /// Builds the consent screen on first use, then opens it.
        /// </summary>
        public void DevelopmentOpenLocalizationConsent()
        {
            if (testerConsentRoot == null)
                BuildTesterConsent();
            OpenTesterConsent();
        }

        /// <summary>
        /// Returns true only when every character of the result body was visible after text
        /// generation. Tags are first stripped with a regex that removes anything between &lt; and
        /// &gt;, when rich text is on. For example, 320 source characters against 300 visible gives
        /// false. Each call also logs the language, both counts and the font size chosen by best
        /// fit.
        /// </summary>
        public bool DevelopmentLocalizedResultStatisticsFit()
        {
            if (!ResultRewardPresentationVisible
                || !(resultBodyText is LocalizedUiText body))
                return false;
            string rendered = body.supportRichText
                ? System.Text.RegularExpressions.Regex.Replace(
                    body.RenderedText, "<[^>]*>", "") : body.RenderedText;
            int visible = body.cachedTextGenerator.characterCountVisible;
            Debug.Log("[LocalizationResult] language="
                + GameLocalization.Current + " visibleChars=" + visible
                + " sourceChars=" + rendered.Length + " generatedFont="
                + body.cachedTextGenerator.fontSizeUsedForBestFit);
            return visible == rendered.Length;
        }

        /// <summary>
        /// Uses activeSelf, so this reflects the root's own active flag and not whether its parents
        /// are active.
        /// </summary>
        public bool TesterConsentVisible =>
            testerConsentRoot != null && testerConsentRoot.gameObject.activeSelf;

        /// <summary>
        /// Builds a near-opaque full-screen layer with a 1100×620 card, a title, a body and two
        /// choice buttons at x = −250 and +250. The first button passes 2 to ChooseTesterConsent
        /// and the second passes 0. If a consent prompt is already pending, the screen opens as
        /// soon as it is built.
        /// </summary>
        void BuildTesterConsent()
        {
            testerConsentRoot = CreatePanel("Test Diagnostics Consent", safeRoot,
                new Color(0.01f, 0.015f, 0.03f, 0.99f));
            Stretch(testerConsentRoot, 0f);

            RectTransform card = CreatePanel("Consent Card", testerConsentRoot,
                new Color(0.04f, 0.065f, 0.12f, 1f));
            SetAnchored(card, Vector2.one * 0.5f, Vector2.zero,
                new Vector2(1100f, 620f), Vector2.one * 0.5f);

            Text title = CreateText("Consent Title", card,
                32, TextAnchor.MiddleCenter, Color.white, true);
            title.text = "오류·성능 정보를 개발팀에 자동 전송할까요?";
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 24;
            title.resizeTextMaxSize = 32;
            SetAnchored(title.rectTransform, new Vector2(0.5f, 1f),
                new Vector2(0f, -22f), new Vector2(1040f, 64f), new Vector2(0.5f, 1f));

            testerConsentBody = CreateText("Consent Details", card,
                24, TextAnchor.UpperLeft, Color.white, true);
            testerConsentBody.resizeTextForBestFit = true;
            testerConsentBody.resizeTextMinSize = 18;
            testerConsentBody.resizeTextMaxSize = 24;
            SetAnchored(testerConsentBody.rectTransform, new Vector2(0.5f, 1f),
                new Vector2(0f, -104f), new Vector2(1000f, 380f), new Vector2(0.5f, 1f));

            string[] labels = { "예 · 동의하고 자동 전송", "아니오 · 전송 없이 플레이" };
            for (int i = 0; i < 2; i++)
            {
                int choice = i == 0 ? 2 : 0;
                Button button = testerConsentChoices[i] = CreateButton(labels[i], card,
                    new Color(0.13f, 0.24f, 0.34f), out Text label);
                label.text = labels[i];
                label.fontSize = 24;
                SetAnchored(button.GetComponent<RectTransform>(), new Vector2(0.5f, 0f),
                    new Vector2((i - 0.5f) * 500f, 58f), new Vector2(460f, 74f),
                    new Vector2(0.5f, 0f));
                button.onClick.AddListener(() => ChooseTesterConsent(choice));
            }
            ConfigureChoiceRow(testerConsentChoices, null);
            testerConsentRoot.gameObject.SetActive(false);
            if (TesterDiagnostics.ConsentPromptPending)
                OpenTesterConsent();
        }

        /// <summary>
        /// Ignored if the screen is not built or is already open. It resets the save-failure flag,
        /// restores the second button's default label and remembers the current selection. The
        /// status paragraph is chosen by checking automatic delivery first, then local
        /// availability, then neither. A fixed description of the reports follows.
        /// </summary>
        public void OpenTesterConsent()
        {
            if (testerConsentRoot == null || TesterConsentVisible)
                return;
            testerConsentSaveFailed = false;
            testerConsentChoices[1].GetComponentInChildren<Text>(true).text =
                "아니오 · 전송 없이 플레이";
            testerConsentPreviousSelection =
                EventSystem.current?.currentSelectedGameObject;
            testerConsentBody.text = (TesterDiagnostics.AutomaticDeliveryEnabled
                    ? "현재: 자동 전송 켜짐. 선택을 바꾸기 전까지 기존 설정이 유지됩니다.\n\n"
                    : TesterDiagnostics.IsAvailable
                        ? "현재: 이 PC에만 기록 중. 자동 전송은 꺼져 있습니다.\n\n"
                        : "현재: 수집·전송 꺼짐. 동의 전에는 시작하지 않으며, 거절해도 플레이할 수 있습니다.\n\n")
                + "자동 전송: Brightfield의 diagnostics.example/test-reports/ingest.php\n"
                + "실행/빌드 번호, 진행 단계·역할·시드, 해상도·FPS·멈춤, 오류 종류·게임 코드 위치를 보냅니다.\n"
                + "원본 로그·계정·채팅·음성·화면은 보내지 않습니다. 서버 접속 과정에서 IP가 처리될 수 있습니다.\n"
                + "서버 보관은 최대 약 31일입니다. 실패한 전송은 PC에 보류했다가 다음 동의 실행에서 재시도합니다.\n\n"
                + "선택은 이 PC에 저장됩니다. 설정 → 진단 수집·전송에서 변경/철회할 수 있습니다.\n"
                + "철회는 새 수집·전송을 중단합니다. 이미 접수된 보고서는 삭제되지 않습니다.";
            testerConsentRoot.gameObject.SetActive(true);
            testerConsentRoot.SetAsLastSibling();
            // Stores a time half a second ahead on the unscaled clock, which keeps advancing even
            // when Time.timeScale is 0. Combat input stays blocked while the screen is up, and
            // focus starts on the first choice.
            testerConsentReadyAt = Time.unscaledTime + 0.5f;
            PcGamepadSupport.SetUiCombatBlocked(true);
            EventSystem.current?.SetSelectedGameObject(
                testerConsentChoices[0].gameObject);
        }
    }
}
