/*
 * Turns the currently selected UI control into a one-line selection prompt, wires explicit gamepad
 * navigation for button rows and hero cards, and runs a debug-only controller diagnostics strip, a
 * development snapshot of HUD text meshes, and a font notices panel. SelectedActionLabel checks a
 * few known buttons first and otherwise maps the GameObject name through MenuSelectionLabel, and
 * FormatSelectionPrompt then adds confirm and menu hints for the input scheme.
 * BuildControllerDiagnostics must create the strip before UpdateControllerDiagnostics or
 * RecordDiagnosticClick do anything, because both return early while its root is null. The font
 * notices panel is built on first open, from the button that BuildFontNoticesButton adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Checks four buttons by reference first. The rematch seed and restart buttons use stored
        /// label fields, while the lineup and leave buttons use their live text only when that Text
        /// exists. Anything else falls back to its GameObject name, so selected must not be null.
        /// </summary>
        private string SelectedActionLabel(Selectable selected) =>
            selected == resultRematchSeedButton ? resultSeedSelectionLabel
            : selected == restartButton ? resultRestartSelectionLabel
            : selected == showcaseLineupButton && showcaseLineupText != null ? showcaseLineupText.text
            : selected == networkLeaveButton && networkLeaveText != null ? networkLeaveText.text
            : MenuSelectionLabel(selected.name);

        /// <summary>
        /// On mobile the scheme is ignored and only a touch hint is added. Otherwise the result has
        /// three parts, e.g. label "A", PlayStation, no text entry gives "선택: A   |   ×: 실행   |
        /// OPTIONS: 메뉴". With textEntry the confirm part becomes a start/end-input pair.
        /// </summary>
        private static string FormatSelectionPrompt(string label, bool textEntry, InputPromptScheme scheme, bool mobile)
        {
            if (mobile) return "선택: " + label + "   |   터치: " + (textEntry ? "입력" : "실행");
            // Any scheme other than KeyboardMouse and PlayStation falls through to the default arm
            // with A/B face-button hints.
            string confirm = scheme switch
            {
                InputPromptScheme.KeyboardMouse => textEntry ? "Enter: 입력 시작 · Esc: 입력 종료" : "Enter: 실행",
                InputPromptScheme.PlayStation => textEntry ? "×: 입력 시작 · ○: 입력 종료" : "×: 실행",
                _ => textEntry ? "A: 입력 시작 · B: 입력 종료" : "A: 실행"
            };
            // The menu key hint uses the same scheme split, with the default arm showing the ≡
            // glyph.
            string menu = scheme switch
            {
                InputPromptScheme.KeyboardMouse => "Esc",
                InputPromptScheme.PlayStation => "OPTIONS",
                _ => "≡"
            };
            return "선택: " + label + "   |   " + confirm + "   |   " + menu + ": 메뉴";
        }

        /// <summary>
        /// For each of the three blessings it adds one desktop prompt per InputPromptScheme value,
        /// then one mobile prompt. With N enum members that gives 3 × (N + 1) strings. The mobile
        /// call passes KeyboardMouse only to fill the parameter, because mobile output ignores the
        /// scheme.
        /// </summary>
        public static string[] DevelopmentBlessingSelectionPromptSamples()
        {
            List<string> samples = new List<string>();
            for (int blessing = 1; blessing <= 3; blessing++)
            {
                string label = MenuSelectionLabel("Blessing " + blessing);
                foreach (InputPromptScheme scheme in Enum.GetValues(typeof(InputPromptScheme))) samples.Add(FormatSelectionPrompt(label, false, scheme, false));
                samples.Add(FormatSelectionPrompt(label, false, InputPromptScheme.KeyboardMouse, true));
            }
            return samples.ToArray();
        }

        /// <summary>
        /// Unknown names pass through unchanged. Renaming a GameObject without adding its name here
        /// makes the prompt show the raw name. The language entries delegate to
        /// LanguageChoiceSelectionLabel instead of using fixed text.
        /// </summary>
        private static string MenuSelectionLabel(string name) => name switch
        {
            "UI Language" => "표시 언어",
            "Language ko" => LanguageChoiceSelectionLabel(GameLanguage.Korean),
            "Language en" => LanguageChoiceSelectionLabel(GameLanguage.English),
            "Language ja" => LanguageChoiceSelectionLabel(GameLanguage.Japanese),
            "Language es" => LanguageChoiceSelectionLabel(GameLanguage.Spanish),
            "Character Showcase" => "캐릭터 보기",
            "Expedition Hub" => "거점 보기",
            "Continue Expedition" => "이전 탐험 계속하기",
            "Run Seed" => "원정 시드",
            "Lumi" => "루미",
            "Bram" => "브람",
            "Nox" => "녹스",
            "Switch Lumi" => "루미로 변경",
            "Switch Bram" => "브람으로 변경",
            "Switch Nox" => "녹스로 변경",
            "Story" => "이야기 난이도",
            "Standard" => "일반 난이도",
            "Ascendant" => "도전 난이도",
            "Internet Mode Toggle" => "인터넷 협동 전환",
            "Close Showcase" => "캐릭터 보기 닫기",
            "Close Hub" => "원정 선택으로",
            "Address" => "연결 주소",
            "Host" => "방 만들기",
            "Join" => "방 참가",
            "Leave or Rejoin" => "방 나가기 또는 다시 참가",
            "Copy Lobby Code" => "방 코드 복사",
            "Invite Friends" => "친구 초대",
            "Accept Invite" => "초대 수락",
            "Decline Invite" => "초대 거절",
            "Party Lineup Toggle" => "함께 보기",
            "Lumi Showcase" => "루미 캐릭터",
            "Bram Showcase" => "브람 캐릭터",
            "Nox Showcase" => "녹스 캐릭터",
            "Lumi Lineup Select" => "루미 선택",
            "Bram Lineup Select" => "브람 선택",
            "Nox Lineup Select" => "녹스 선택",
            "Origin Showcase" => "기본 외형 미리보기",
            "Radiant Showcase" => "광휘 외형 미리보기",
            "Eclipse Showcase" => "월식 외형 미리보기",
            "Showcase Idle" => "대기 동작",
            "Showcase Attack" => "공격 동작",
            "Showcase Dash" => "대시 동작",
            "Showcase Skill" => "고유 스킬 동작",
            "Rotate Left" => "왼쪽 회전",
            "Rotate Right" => "오른쪽 회전",
            "Zoom Out" => "축소",
            "Zoom In" => "확대",
            "Start Selected Hero" => "선택한 캐릭터로 원정 시작",
            "Expedition Confirmation Input Lock" => "원정 연출 건너뛰기",
            "Lumi Hub" => "루미 외형",
            "Bram Hub" => "브람 외형",
            "Nox Hub" => "녹스 외형",
            "Origin" => "기본 외형",
            "Radiant" => "광휘 외형",
            "Eclipse" => "월식 외형",
            "Browse Steam Lobbies" => "Steam 방 찾기",
            "Lobby Search Filter" => "방 검색 조건",
            "Refresh Lobby Search" => "방 목록 새로고침",
            "Close Lobby Browser" => "방 목록 닫기",
            "Lobby Result 1" => "첫 번째 방 참가",
            "Lobby Result 2" => "두 번째 방 참가",
            "Lobby Result 3" => "세 번째 방 참가",
            "Route 1" => "왼쪽 경로",
            "Route 2" => "오른쪽 경로",
            "Blessing 1" => "첫 번째 강화",
            "Blessing 2" => "두 번째 강화",
            "Blessing 3" => "세 번째 강화",
            "Restart" => "새 탐험 시작",
            "Next Role" => "다음 탐험 역할 변경",
            "Next Difficulty" => "다음 탐험 난이도 변경",
            "Next Seed" => "다음 탐험 시드 변경",
            "Result Member 1" => "첫 번째 동료 기여도",
            "Result Member 2" => "두 번째 동료 기여도",
            "Result Member 3" => "세 번째 동료 기여도",
            _ => name
        };

        /// <summary>
        /// The first active panel in this fixed priority order wins: tester consent, lobby browser,
        /// result, route, then upgrade. Returns null when none is showing. The tester consent root
        /// is returned on its flag alone, without a null or hierarchy check.
        /// </summary>
        private RectTransform ActiveDecisionPanel()
        {
            if (TesterConsentVisible) return testerConsentRoot;
            if (lobbyBrowserPanel != null && lobbyBrowserPanel.gameObject.activeInHierarchy) return lobbyBrowserPanel;
            if (resultPanel != null && resultPanel.gameObject.activeInHierarchy) return resultPanel;
            if (routePanel != null && routePanel.gameObject.activeInHierarchy) return routePanel;
            if (upgradePanel != null && upgradePanel.gameObject.activeInHierarchy) return upgradePanel;
            return null;
        }

        /// <summary>
        /// Unusable choices keep their existing navigation. Each usable choice gets the nearest
        /// usable neighbours to its left and right, scanning cyclically and skipping hidden or
        /// disabled buttons. For example, with [A, B disabled, C], A's left is C (wrap) and its
        /// right is also C (B skipped). A lone usable button points to itself, and the slot before
        /// down is the choice itself.
        /// </summary>
        private static void ConfigureChoiceRow(Button[] choices, Button[] below = null)
        {
            // A button counts only when it is non-null, active and interactable.
            static bool Usable(Button button) => button != null && button.IsActive() && button.IsInteractable();
            for (int index = 0; index < choices.Length; index++)
            {
                Button choice = choices[index];
                if (!Usable(choice)) continue;
                Button left = choice;
                Button right = choice;
                for (int offset = 1; offset < choices.Length; offset++)
                {
                    // Adding choices.Length before subtracting keeps the index non-negative before
                    // the modulo. For example, index 0, length 3, offset 1 gives (0 + 3 − 1) % 3 =
                    // 2.
                    Button candidate = choices[(index + choices.Length - offset) % choices.Length];
                    if (Usable(candidate)) { left = candidate; break; }
                }
                for (int offset = 1; offset < choices.Length; offset++)
                {
                    Button candidate = choices[(index + offset) % choices.Length];
                    if (Usable(candidate)) { right = candidate; break; }
                }
                // below may be null or shorter than choices. Missing or unusable entries at this
                // index make down stay on the choice itself.
                Button down = below != null && index < below.Length && Usable(below[index]) ? below[index] : choice;
                SetExplicitNavigation(choice, choice, down, left, right);
            }
        }

        /// <summary>
        /// Clicks are only counted once the diagnostics strip exists, so builds without it keep no
        /// click history.
        /// </summary>
        private void RecordDiagnosticClick(string controlName)
        {
            if (controllerDiagnosticsRoot == null) return;
            diagnosticClicks++;
            diagnosticLastClick = controlName;
        }

        /// <summary>
        /// The modulo arithmetic assumes exactly three cards that wrap left and right: card 0 gets
        /// left 2 and right 1. Up goes to the continue button when a checkpoint exists, otherwise
        /// to the internet mode button. Down uses the same-index difficulty button, so
        /// difficultyButtons needs at least as many entries as heroCardButtons.
        /// </summary>
        private void UpdateHeroCardNavigation()
        {
            for (int i = 0; i < heroCardButtons.Length; i++)
                SetExplicitNavigation(heroCardButtons[i], game.HasCheckpoint ? continueButton : internetModeButton, difficultyButtons[i], heroCardButtons[(i + 2) % 3], heroCardButtons[(i + 1) % 3]);
        }

        private void BuildControllerDiagnostics()
        {
            // In non-debug or mobile builds the root stays null, which turns every other
            // diagnostics method here into a no-op.
            if (!Debug.isDebugBuild || Application.isMobilePlatform) return;
            try
            {
                // The marker is read from the parent folder of Application.dataPath. It is kept
                // only if it is at most 80 characters of hex digits and hyphens; otherwise
                // controllerDiagnosticBuild keeps its previous value. IO and permission errors are
                // swallowed, so the strip is still built.
                string markerPath = Path.Combine(Path.GetDirectoryName(Application.dataPath), "tester-build-id.txt");
                if (File.Exists(markerPath))
                {
                    string marker = File.ReadAllText(markerPath).Trim();
                    if (marker.Length <= 80 && Array.TrueForAll(marker.ToCharArray(), character =>
                        Uri.IsHexDigit(character) || character == '-')) controllerDiagnosticBuild = marker;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // The background ignores raycasts so the strip cannot block clicks on the UI beneath
            // it. It starts inactive, and the per-frame update decides whether to show it.
            controllerDiagnosticsRoot = CreatePanel("Controller Diagnostic Strip", safeRoot, new Color(0.015f, 0.022f, 0.04f, 0.96f));
            controllerDiagnosticsRoot.GetComponent<Image>().raycastTarget = false;
            controllerDiagnosticsText = CreateText("Controller State", controllerDiagnosticsRoot, 14, TextAnchor.MiddleLeft, Color.white, true);
            Stretch(controllerDiagnosticsText.rectTransform, 8f);
            controllerDiagnosticsRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// F8 flips diagnosticsVisible. The raw counters below are updated before the visibility
        /// check, so they keep counting while the strip is hidden.
        /// </summary>
        private void UpdateControllerDiagnostics()
        {
            if (controllerDiagnosticsRoot == null) return;
            if (Keyboard.current?.f8Key.wasPressedThisFrame == true) diagnosticsVisible = !diagnosticsVisible;
            Gamepad pad = Gamepad.current;
            Vector2 stick = pad?.leftStick.ReadValue() ?? Vector2.zero;
            Vector2 dpad = pad?.dpad.ReadValue() ?? Vector2.zero;
            // A squared threshold of 0.04 means a magnitude above 0.2 on the stick or the d-pad.
            // Moves are counted only on the transition from released to held, so holding a
            // direction counts once.
            bool stickHeld = stick.sqrMagnitude > 0.04f || dpad.sqrMagnitude > 0.04f;
            if (stickHeld && !diagnosticStickHeld) diagnosticMoves++;
            diagnosticStickHeld = stickHeld;
            if (pad?.startButton.wasPressedThisFrame == true) diagnosticMenus++;
            if (pad?.buttonSouth.wasPressedThisFrame == true) diagnosticSubmitRaw++;
            if (AscentInputRouter.PausePressed()) diagnosticActions++;
            EventSystem events = EventSystem.current;
            GameObject selected = events?.currentSelectedGameObject;
            // Every change of selected object counts, including changes to or from no selection.
            if (selected != diagnosticLastSelection) { diagnosticSelections++; diagnosticLastSelection = selected; }
            // The strip shows only when PcGamepadSupport.DiagnosticsEligible is true and F8 has
            // toggled it on.
            bool visible = PcGamepadSupport.DiagnosticsEligible && diagnosticsVisible;
            controllerDiagnosticsRoot.gameObject.SetActive(visible);
            if (!visible) return;
            // When the co-op room is showing, the strip anchors bottom-left at x 22 and reserves
            // 576 px; otherwise it is bottom-centred and reserves 44 px. Width is clamped to
            // 300–1240. For example, a 1920-wide root gives 1240 in both cases, and an 800-wide
            // root while crowded gives 800 − 576 = 224, raised to 300.
            bool crowded = internetRoomRoot != null && internetRoomRoot.gameObject.activeInHierarchy;
            SetAnchored(controllerDiagnosticsRoot,
                new Vector2(crowded ? 0f : .5f, 0f),
                new Vector2(crowded ? 22f : 0f, 8f),
                new Vector2(Mathf.Min(1240f, Mathf.Max(300f, safeRoot.rect.width - (crowded ? 576f : 44f))), 100f),
                new Vector2(crowded ? 0f : .5f, 0f));
            // Moving the strip to the last sibling draws it above the other children of safeRoot.
            controllerDiagnosticsRoot.SetAsLastSibling();
            InputSystemUIInputModule module = events?.GetComponent<InputSystemUIInputModule>();
            InputAction actionMove = module?.move?.action;
            // This counter sits after the visibility return, so UI submit presses are only counted
            // while the strip is shown, unlike the raw south-button count.
            if (module?.submit?.action?.WasPressedThisFrame() == true) diagnosticSubmitAction++;
            Vector2 actionValue = actionMove != null && actionMove.enabled ? actionMove.ReadValue<Vector2>() : Vector2.zero;
            string selectedName = selected == null ? "NONE" : selected.name + (selected.activeInHierarchy ? "" : " (HIDDEN)");
            RectTransform visiblePanel = ActiveDecisionPanel();
            bool placementVisible = expeditionRoutingRoot != null && expeditionRoutingRoot.gameObject.activeInHierarchy;
            // The screen tag is chosen by priority: co-op room, placement, settings, pause menu
            // and hero choice come before panel checks. Any non-null panel not matched explicitly,
            // such as tester consent or the lobby browser, is reported as RESULT.
            string screen = internetRoomRoot != null && internetRoomRoot.gameObject.activeInHierarchy ? "COOP" : placementVisible ? "PLACEMENT" : settingsVisible ? "SETTINGS" : PauseMenuOpen ? "MENU" : game?.ChoosingHero == true ? "HERO" : visiblePanel == null ? "PLAY" : visiblePanel == recoveryTransitionPanel ? "RECOVERY" : visiblePanel == routePanel ? "ROUTE" : visiblePanel == upgradePanel ? "BLESSING" : "RESULT";
            // Builds four lines: build marker and focus; device counts, pad layout and the raw
            // versus UI-action move values; move, menu and selection counters; and submit and
            // click counters with navigation, edit-focus, reconnect and announcement state.
            controllerDiagnosticsText.text =
                $"GH-1 | {controllerDiagnosticBuild} | {screen} | 창 포커스 {Application.isFocused}\n" +
                $"패드 {Gamepad.all.Count} / 조이스틱 {Joystick.all.Count} | {pad?.layout ?? "NONE"} | L {stick.x:0.00},{stick.y:0.00} | UI {actionValue.x:0.00},{actionValue.y:0.00}\n" +
                $"입력 이동 {diagnosticMoves} / ≡ {diagnosticMenus} / 메뉴액션 {diagnosticActions} | 선택 {diagnosticSelections}: {selectedName}\n" +
                $"A {diagnosticSubmitRaw} / UI확인 {diagnosticSubmitAction} / 마우스 {diagnosticClicks} / 마지막 {diagnosticLastClick} | NAV {events?.sendNavigationEvents} / 편집 {selected?.GetComponent<InputField>()?.isFocused} / 재연결대기 {reconnectResumeNeedsNeutral} / UI음성 {announcementSerial}";
        }

        /// <summary>
        /// Captures the status, health and wave labels into one JSON file,
        /// &lt;image&gt;-hud-text-mesh.json in directory, while the snapshot's image field records
        /// &lt;image&gt;.png. A null label, a label that is not LocalizedUiText, or one using
        /// best-fit or the wide header split throws before anything is written, because writing
        /// happens only after the loop.
        /// </summary>
        internal void DevelopmentCaptureCombatTextMesh(string directory, string image, bool endOfFrame = true)
        {
            // Read-only meshes are telemetry; no canvas rebuild, font-texture work, layout query, route selection, or model mutation is performed.
            Text[] labels = new[] { statusText, healthText, waveText };
            CombatTextMeshSnapshot snapshot = new CombatTextMeshSnapshot
            {
                frame = Time.frameCount, unityTime = Time.timeAsDouble, width = Screen.width, height = Screen.height,
                image = image + ".png", endOfFrame = endOfFrame, labels = new CombatTextLabelSnapshot[labels.Length]
            };
            for (int index = 0; index < labels.Length; index++)
            {
                Text label = labels[index];
                LocalizedUiText localized = label as LocalizedUiText;
                if (localized == null || localized.SeparateBracketedHeaderWhenWide || localized.resizeTextForBestFit)
                    throw new InvalidOperationException("Combat text snapshot requires a non-measuring localized label.");
                string rendered = localized.RenderedText;
                // Reads the cached generator data and the mesh already held by the canvas
                // renderer. A null mesh yields zero submitted counts and empty arrays.
                TextGenerator generator = label.cachedTextGenerator; Mesh mesh = label.canvasRenderer.GetMesh(); Texture texture = label.mainTexture;
                IList<UIVertex> generated = generator.verts; IList<UICharInfo> characters = generator.characters;
                // glyphQuerySize is the floored product of fontSize and pixelsPerUnit, at least 1.
                // For example, size 14 at 1.5 pixels per unit gives 21, and that size is reused
                // for the glyph lookups below.
                CombatTextLabelSnapshot entry = new CombatTextLabelSnapshot
                {
                    name = label.name, canonical = label.text, rendered = rendered,
                    meshCanonical = localized.DevelopmentMeshCanonical, meshRendered = localized.DevelopmentMeshRendered,
                    meshFrame = localized.DevelopmentMeshFrame,
                    font = label.font != null ? label.font.name : string.Empty, fontId = label.font != null ? label.font.GetInstanceID() : 0,
                    fontSize = label.fontSize, fontStyle = (int)label.fontStyle, glyphQuerySize = Mathf.Max(1, Mathf.FloorToInt(label.fontSize * label.pixelsPerUnit)),
                    textureId = texture != null ? texture.GetInstanceID() : 0, textureWidth = texture != null ? texture.width : 0, textureHeight = texture != null ? texture.height : 0,
                    generatedVertexCount = generator.vertexCount, generatedCharacterCount = generator.characterCount,
                    generatedVisibleCharacterCount = generator.characterCountVisible, submittedVertexCount = mesh != null ? mesh.vertexCount : 0,
                    active = label.gameObject.activeInHierarchy, culled = label.canvasRenderer.cull, richText = label.supportRichText,
                    fontTextureCallbackDisabled = localized.DevelopmentFontTextureCallbackDisabled, pixelsPerUnit = label.pixelsPerUnit,
                    rect = label.rectTransform.rect, anchoredPosition = label.rectTransform.anchoredPosition,
                    generatedVertices = new CombatGeneratedVertex[generated.Count], generatedCharacters = new CombatGeneratedCharacter[characters.Count],
                    submittedVertices = mesh != null ? mesh.vertices : Array.Empty<Vector3>(),
                    submittedUv = mesh != null ? mesh.uv : Array.Empty<Vector2>(), submittedTriangles = mesh != null ? mesh.triangles : Array.Empty<int>(),
                    glyphs = new CombatGlyphSnapshot[rendered.Length]
                };
                for (int vertex = 0; vertex < generated.Count; vertex++) entry.generatedVertices[vertex] = new CombatGeneratedVertex { position = generated[vertex].position, uv0 = generated[vertex].uv0, color = generated[vertex].color };
                for (int character = 0; character < characters.Count; character++) entry.generatedCharacters[character] = new CombatGeneratedCharacter { cursorPos = characters[character].cursorPos, charWidth = characters[character].charWidth };
                // Records one glyph per character of the rendered text. When the font is null or
                // GetCharacterInfo reports the character as not resident, CharacterInfo stays
                // default, so all metrics and UVs are recorded as zero.
                for (int glyphIndex = 0; glyphIndex < rendered.Length; glyphIndex++)
                {
                    CharacterInfo character = default;
                    bool resident = label.font != null && label.font.GetCharacterInfo(rendered[glyphIndex], out character, entry.glyphQuerySize, label.fontStyle);
                    entry.glyphs[glyphIndex] = new CombatGlyphSnapshot
                    {
                        index = glyphIndex, code = rendered[glyphIndex], resident = resident,
                        advance = character.advance, minX = character.minX, maxX = character.maxX, minY = character.minY, maxY = character.maxY,
                        bottomLeft = character.uvBottomLeft, bottomRight = character.uvBottomRight, topLeft = character.uvTopLeft, topRight = character.uvTopRight
                    };
                }
                snapshot.labels[index] = entry;
            }
            // Creates the directory path if needed. A second capture with the same image name
            // overwrites the earlier JSON.
            Directory.CreateDirectory(directory);
            string output = image + "-hud-text-mesh.json";
            File.WriteAllText(Path.Combine(directory, output), JsonUtility.ToJson(snapshot, true));
            // Apart from frame, image, file name, label count and endOfFrame, the flags in this
            // log line are fixed literals and are not measured.
            Debug.Log($"[CombatTextMeshCapture] frame={snapshot.frame} image={snapshot.image} snapshot={output} labels={labels.Length} endOfFrame={endOfFrame} readOnly=True noGlyphRequests=True noLayoutMeasurements=True forceRebuild=False capturesAffectTiming=True independentPixelReplay=False presentMatched=False naturalCombatCertified=False");
        }

        /// <summary>
        /// Does nothing unless settings are open and no quit is pending. Any in-progress rebind is
        /// cancelled first. If the notices resource is missing, a translated error message is shown
        /// in its place.
        /// </summary>
        private void OpenFontNotices()
        {
            if (!settingsVisible || quitRequested) return;
            AscentInputRouter.CancelRebind();
            if (fontNoticesBackdrop == null) BuildFontNoticesPanel();
            TextAsset notices = Resources.Load<TextAsset>("Fonts/FontNotices");
            fontNoticesBody.text = notices != null ? notices.text : GameLocalization.TranslateUi("글꼴 고지를 불러오지 못했습니다.");
            fontNoticesBackdrop.gameObject.SetActive(true);
            UpdateFontNoticesLayout();
            // Forcing a canvas update after activation and layout makes preferredHeight reflect
            // the new text. The body is then sized to that height plus 24 before the view is reset
            // to the top, where a normalized position of 1 is the top.
            Canvas.ForceUpdateCanvases();
            fontNoticesBody.rectTransform.sizeDelta = new Vector2(-24f, fontNoticesBody.preferredHeight + 24f);
            fontNoticesScroll.StopMovement();
            fontNoticesScroll.verticalNormalizedPosition = 1f;
            // Selects the close button so a gamepad has focus inside the panel, then marks the
            // current frame for combat suppression through PcGamepadSupport.
            EventSystem.current?.SetSelectedGameObject(fontNoticesCloseButton.gameObject);
            PcGamepadSupport.SuppressCombatForCurrentFrame();
        }
        
        /// <summary>
        /// With a local report button, the title shifts left and narrows to 96 px so the report
        /// button fits beside it at offset −8. Without one, the title sits at −68 and is 230 px
        /// wide. The notices button is always top-centred at offset +146 and sized 108×42.
        /// </summary>
        private void BuildFontNoticesButton(RectTransform parent, Text title)
        {
            if (localReportButton != null)
            {
                SetAnchored(title.rectTransform, new Vector2(.5f, 1f), new Vector2(-152f, -9f), new Vector2(96f, 40f), new Vector2(.5f, 1f));
                SetAnchored(localReportButton.GetComponent<RectTransform>(), new Vector2(.5f, 1f), new Vector2(-8f, -6f), new Vector2(184f, 42f), new Vector2(.5f, 1f));
                LocalizedUiText.ConfigureCompactButtonLabel(localReportLabel, 11, 14, 4f);
            }
            else SetAnchored(title.rectTransform, new Vector2(.5f, 1f), new Vector2(-68f, -15f), new Vector2(230f, 34f), new Vector2(.5f, 1f));
            fontNoticesButton = CreateButton("Font Notices", parent, new Color(0.18f, 0.26f, 0.4f, 0.96f), out Text label);
            label.text = "글꼴 고지";
            LocalizedUiText.ConfigureCompactButtonLabel(label, 11, 14, 4f);
            SetAnchored(fontNoticesButton.GetComponent<RectTransform>(), new Vector2(.5f, 1f), new Vector2(146f, -6f), new Vector2(108f, 42f), new Vector2(.5f, 1f));
            fontNoticesButton.onClick.AddListener(OpenFontNotices);
        }

        /// <summary>
        /// Uses activeSelf, so this reports true even when a parent of the backdrop is inactive.
        /// </summary>
        private bool FontNoticesVisible => fontNoticesBackdrop != null && fontNoticesBackdrop.gameObject.activeSelf;
    }
}
