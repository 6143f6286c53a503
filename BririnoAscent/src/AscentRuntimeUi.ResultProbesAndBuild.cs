/*
 * Development probes for the result screen, plus the construction of the whole runtime HUD canvas.
 * The probes check Korean text, layout fit, focus recovery and colour contrast. They temporarily
 * replace live state such as the selected member, party snapshots, label text, button states and
 * the EventSystem selection, and each one puts back what it saved in a finally block. Initialize
 * must run first: it stores the game and input references and then calls Build. Build creates the
 * overlay canvas and safe area, builds each panel, registers HUD pieces with AscentWorldUi, hides
 * the decision panels, and may start a development coroutine chosen by storage-scope flags or
 * command-line arguments.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Passes only if the backdrop meets all of these: active, a direct child of this canvas,
        /// first sibling (so drawn behind the other children), an enabled fully opaque Image that
        /// is not a raycast target, and covering the whole screen. A null camera is used because
        /// Build makes the canvas ScreenSpaceOverlay. Coverage allows half a pixel of slack, so on
        /// 1920x1080 the top-right corner must reach at least (1919.5, 1079.5).
        /// </summary>
        bool DevelopmentResultBackdropReady()
        {
            if (resultBackdrop == null || !resultBackdrop.gameObject.activeInHierarchy ||
                resultBackdrop.parent != transform || resultBackdrop.GetSiblingIndex() != 0) return false;
            var image = resultBackdrop.GetComponent<Image>();
            if (image == null || !image.enabled || image.color.a < 1f || image.raycastTarget) return false;
            var corners = new Vector3[4];
            resultBackdrop.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0
            // and 2 are opposite corners.
            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            return bottomLeft.x <= 0.5f && bottomLeft.y <= 0.5f && topRight.x >= Screen.width - 0.5f &&
                   topRight.y >= Screen.height - 0.5f;
        }
        /// <summary>
        /// True only while the party command is Focus and the wave text shows the Korean focus
        /// phrase without the English label, with glyph and status-fit checks also passing.
        /// </summary>
        public bool DevelopmentFocusSummaryKoreanReady =>
            game.PartyCommandKind == NetworkPartyCommandKind.Focus &&
            waveText.text.Contains("명령 집중 공격") && !waveText.text.Contains("FOCUS FIRE") &&
            DevelopmentCombatKoreanGlyphsReady() && DevelopmentCombatStatusTextFits(out _);
        /// <summary>
        /// Walks every participant slot. For each it points the victory stage at that member,
        /// re-renders the detail text, and checks portrait framing, lighting, text fit, and that
        /// the member's Korean cosmetic name appears. After that it runs the stress, status and
        /// rematch probes and checks the three member menu labels. Non-participant slots are
        /// skipped.
        /// </summary>
        public bool DevelopmentResultDetailsKoreanReady()
        {
            if (!ResultDetailPresentationReady || !MobileTextFits(resultBodyText) || !MobileTextFits(resultRecordText))
                return false;
            // The defeat sentence is required only when the run ended with exactly this reason
            // string; other endings skip this check.
            if (game.IsRunOver && game.RunEndReason == "IXDETRA PARTY DEFEATED" &&
                !resultBodyText.text.Contains("파티가 전멸했습니다.")) return false;
            int originalMember = selectedResultMember;
            string originalContribution = resultContributionText.text;
            var originalMvp = game.ContributionMvp;
            try
            {
                for (int memberIndex = 0; memberIndex < resultPartyMembers.Length; memberIndex++)
                {
                    if (!resultPartyMembers[memberIndex].IsParticipant) continue;
                    selectedResultMember = memberIndex;
                    resultVictoryStage.FocusParticipant(resultPartyMembers[memberIndex].ParticipantId);
                    if (!resultVictoryStage.DevelopmentFocusedPortraitInFrame ||
                        !resultVictoryStage.DevelopmentMemberLightingReady) return false;
                    // The MVP arguments stay the same on each pass. Only selectedResultMember
                    // changes, so the detail shown comes from the member set just above.
                    UpdateResultMemberDetail(
                        originalMvp, HeroRoleCatalog.Get(originalMvp.Role).DisplayName.ToUpper(),
                        originalMvp.DisplayName.ToUpperInvariant(),
                        game.ContributionMvpIsNewPersonalBest ? " · 개인 최고 기록" : string.Empty);
                    if (!ResultDetailPresentationReady || !MobileTextFits(resultContributionText) ||
                        !resultContributionText.text.Contains(
                            IxdetraCosmeticCatalog.KoreanName(resultPartyMembers[memberIndex].Cosmetic)))
                        return false;
                    // The bounds check allows more party members than button labels without
                    // indexing past the label array.
                    if (memberIndex < resultMemberButtonTexts.Length &&
                        !MobileTextFits(resultMemberButtonTexts[memberIndex])) return false;
                }
                return DevelopmentResultStressReady() &&
                       DevelopmentResultStatusesKoreanReady() && DevelopmentResultRematchKoreanReady() &&
                       MenuSelectionLabel("Result Member 1") == "첫 번째 동료 기여도" &&
                       MenuSelectionLabel("Result Member 2") == "두 번째 동료 기여도" &&
                       MenuSelectionLabel("Result Member 3") == "세 번째 동료 기여도";
            }
            finally
            {
                // Restores the selection and text even when a check returned false early. The
                // stage is refocused on the original member so the camera matches the restored
                // selection.
                selectedResultMember = originalMember;
                resultContributionText.text = originalContribution;
                resultVictoryStage.FocusParticipant(resultPartyMembers[originalMember].ParticipantId);
            }
        }
        /// <summary>
        /// Fills the result screen with synthetic worst-case parties and checks that nothing
        /// overflows. Each stress name is a long Hangul run, wide Latin letters, rich-text markup
        /// with a line break, or accented capitals. For each name the name goes into all three
        /// slots with six-digit stats and a 999-second reconnect suffix on every card.
        /// </summary>
        bool DevelopmentResultStressReady()
        {
            var originalMembers = resultPartyMembers;
            int originalSelection = selectedResultMember;
            string originalContribution = resultContributionText.text;
            var originalLabels = new string[resultMemberButtonTexts.Length];
            for (int i = 0; i < originalLabels.Length; i++)
                originalLabels[i] = resultMemberButtonTexts[i].text;
            try
            {
                string[] stressNames =
                {
                    "가나다라마바사아자차카타파하긴이름", "WWWWWWWWWWWWWWWWWW",
                    "<b>긴이름</b>\n두번째줄", "ÁÁÁÁÁÁÁÁ",
                };
                foreach (string stressName in stressNames)
                {
                    // Casting the slot index to HeroRoleId gives each of the three slots a
                    // different role value while sharing one name and cosmetic.
                    resultPartyMembers = new ResultPartyMemberSnapshot[3];
                    for (int slot = 0; slot < 3; slot++)
                        resultPartyMembers[slot] = new ResultPartyMemberSnapshot(
                            (HeroRoleId)slot, IxdetraCosmeticId.Origin,
                            stressName, false, true, "layout-" + slot, 999999f, 999999f, 999999);
                    // The MVP id "layout-0" matches slot 0, so slot 0 is the member whose detail
                    // must carry the 최다 headline lines checked below.
                    var lumiMvp = new ContributionMvpResult(
                        HeroRoleId.Lumi, 1f, 999999f, "layout-0",
                        resultPartyMembers[0].DisplayName);
                    for (int memberIndex = 0; memberIndex < 3; memberIndex++)
                    {
                        selectedResultMember = memberIndex;
                        var stressMember = resultPartyMembers[memberIndex];
                        UpdateResultMemberDetail(
                            lumiMvp, "LUMI", lumiMvp.DisplayName, " · 개인 최고 기록");
                        resultMemberButtonTexts[memberIndex].text =
                            ResultMemberIdentityLabel(stressMember, lumiMvp) + "\n재접속 999초";
                        // The detail must contain the name as shortened by CompactResultName to 18
                        // characters, so long names must be truncated rather than wrapped out of
                        // view.
                        if (!MobileTextFits(resultContributionText) ||
                            !MobileTextFits(resultMemberButtonTexts[memberIndex]) ||
                            !resultContributionText.text.Contains(CompactResultName(stressMember.DisplayName, 18)))
                        {
                            var button = resultMemberButtonTexts[memberIndex];
                            // The log prints preferred size against rect size for the detail text
                            // and the card, so an overflow can be measured from the log alone.
                            Debug.Log($"[ResultTextStress] failed role={stressMember.Role} " +
                                      $"detail={resultContributionText.preferredWidth:0.0}x{resultContributionText.preferredHeight:0.0}/{resultContributionText.rectTransform.rect.size} " +
                                      $"card={button.preferredWidth:0.0}x{button.preferredHeight:0.0}/{button.rectTransform.rect.size}");
                            return false;
                        }
                        if (memberIndex == 0 && (!resultContributionText.text.Contains("최다 피해") ||
                            !resultContributionText.text.Contains("최다 방어") ||
                            !resultContributionText.text.Contains("최다 제어")))
                            return false;
                    }
                }
                // The probe expects the snapshot constructor to cut a long display name. Seventeen
                // A's, an emoji and a Z must come back as the A's plus the whole emoji, dropping
                // only the Z.
                string tieredName = new ResultPartyMemberSnapshot(
                    HeroRoleId.Lumi, IxdetraCosmeticId.Origin, "AAAAAAAAAAAAAAAAA😀Z",
                    false, true, "", 0f, 0f, 0).DisplayName;
                string accentedTieredName = new ResultPartyMemberSnapshot(
                    HeroRoleId.Lumi, IxdetraCosmeticId.Origin, "AAAAAAAAAAAAAAAAAÁZ",
                    false, true, "", 0f, 0f, 0).DisplayName;
                // CompactResultName("ÁÁÁ", 2) must give one character plus an ellipsis, so the
                // ellipsis counts toward the limit.
                return tieredName == "AAAAAAAAAAAAAAAAA😀" &&
                       accentedTieredName == "AAAAAAAAAAAAAAAAAÁ" &&
                       CompactResultName("ÁÁÁ", 2) == "Á…" &&
                       DevelopmentResultCardContrastReady();
            }
            finally
            {
                // Restores the real party array, selection, detail text and every card label
                // captured before the loop.
                resultPartyMembers = originalMembers;
                selectedResultMember = originalSelection;
                resultContributionText.text = originalContribution;
                for (int i = 0; i < originalLabels.Length; i++)
                    resultMemberButtonTexts[i].text = originalLabels[i];
            }
        }
        /// <summary>
        /// Checks how MaintainGamepadFocus recovers when the selected control is disabled, hidden
        /// or cleared. This only runs when the result panel is the active decision panel and
        /// settings and pause are closed. All seven controls are forced visible and interactable.
        /// The probe then takes them away one at a time and checks where focus lands after each
        /// step. Every check still runs after a failure, and the total is logged.
        /// </summary>
        public bool DevelopmentProbeResultFocusRecovery()
        {
            var eventSystem = EventSystem.current;
            if (eventSystem == null || ActiveDecisionPanel() != resultPanel || settingsVisible || PauseMenuOpen)
                return false;
            var buttons = new[]
            {
                resultMemberButtons[0], resultMemberButtons[1], resultMemberButtons[2],
                resultRematchRoleButton, resultRematchDifficultyButton, resultRematchSeedButton,
                restartButton,
            };
            var originalInteractable = new bool[buttons.Length];
            var originalActive = new bool[buttons.Length];
            for (int i = 0; i < buttons.Length; i++)
            {
                originalInteractable[i] = buttons[i].interactable;
                originalActive[i] = buttons[i].gameObject.activeSelf;
            }
            var originalSelection = eventSystem.currentSelectedGameObject;
            int originalMember = selectedResultMember;
            var rematchParent = resultRematchConfigText.transform.parent.gameObject;
            bool originalRematchActive = rematchParent.activeSelf;
            // The detail-selection counter is saved so the probe can later require that focus
            // recovery alone did not count as picking a member's details.
            int originalDetailSelections = DevelopmentResultDetailSelections;
            bool passed = true;
            int checks = 0;
            // Uses &= so one failed check keeps passed false while later checks still run and are
            // counted.
            void RequireResultRecoveryState(bool condition)
            {
                checks++;
                passed &= condition;
            }
            // Calls MaintainGamepadFocus before reading the selection. A null expectation means
            // nothing may be selected. Otherwise the selected object must be the expected button,
            // and that button must be interactable and active in the hierarchy.
            void RequireSelectedButton(Button expected)
            {
                MaintainGamepadFocus();
                GameObject selected = eventSystem.currentSelectedGameObject;
                RequireResultRecoveryState(expected == null
                    ? selected == null
                    : selected == expected.gameObject &&
                      expected.interactable && expected.gameObject.activeInHierarchy);
            }
            try
            {
                rematchParent.SetActive(true);
                foreach (var button in buttons)
                {
                    button.gameObject.SetActive(true);
                    button.interactable = true;
                }
                // With member 2 (index 1) marked as the selected result member, losing the seed
                // button should send focus back to that member's card.
                selectedResultMember = 1;
                eventSystem.SetSelectedGameObject(resultRematchSeedButton.gameObject);
                resultRematchSeedButton.interactable = false;
                RequireSelectedButton(resultMemberButtons[1]);
                // The prompt must show the label MenuSelectionLabel gives for "Result Member 2",
                // matching the recovered card.
                UpdateMenuSelectionMarker();
                RequireResultRecoveryState(menuSelectionFrame.gameObject.activeSelf &&
                                            menuSelectionPrompt.text.Contains("두 번째 동료 기여도"));

                // Making the seed button interactable again must not pull focus away from the
                // member card.
                RequireSelectedButton(resultMemberButtons[1]);
                resultRematchSeedButton.interactable = true;
                RequireSelectedButton(resultMemberButtons[1]);

                // Disabling the difficulty button while it is selected, and hiding the whole
                // rematch group while seed is selected, both fall back to the same member card.
                eventSystem.SetSelectedGameObject(resultRematchDifficultyButton.gameObject);
                resultRematchDifficultyButton.interactable = false;
                RequireSelectedButton(resultMemberButtons[1]);
                eventSystem.SetSelectedGameObject(resultRematchSeedButton.gameObject);
                rematchParent.SetActive(false);
                RequireSelectedButton(resultMemberButtons[1]);

                // Once card 1 is hidden, focus moves to card 0. When card 0 is also disabled, it
                // moves to card 2.
                resultMemberButtons[1].gameObject.SetActive(false);
                RequireSelectedButton(resultMemberButtons[0]);
                resultMemberButtons[0].interactable = false;
                RequireSelectedButton(resultMemberButtons[2]);
                // An explicit valid selection of restart is kept. Clearing the selection returns
                // focus to the remaining member card.
                eventSystem.SetSelectedGameObject(restartButton.gameObject);
                RequireSelectedButton(restartButton);
                eventSystem.SetSelectedGameObject(null);
                RequireSelectedButton(resultMemberButtons[2]);

                // With no member card usable and the rematch group hidden, restart is expected.
                // After the group is shown again, a cleared selection should land on the role
                // button.
                resultMemberButtons[2].interactable = false;
                RequireSelectedButton(restartButton);
                rematchParent.SetActive(true);
                eventSystem.SetSelectedGameObject(null);
                RequireSelectedButton(resultRematchRoleButton);
                resultRematchRoleButton.interactable = false;
                RequireSelectedButton(restartButton);
                // With restart disabled as well, nothing may be selected. Re-enabling restart must
                // select it again.
                restartButton.interactable = false;
                RequireSelectedButton(null);
                restartButton.interactable = true;
                RequireSelectedButton(restartButton);
                RequireResultRecoveryState(
                    DevelopmentResultDetailSelections == originalDetailSelections && game.IsRunComplete);
            }
            finally
            {
                // Restores each control's own active and interactable flags, then the rematch
                // group, selection and selected member. The marker is refreshed last so it
                // reflects the restored selection.
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttons[i].gameObject.SetActive(originalActive[i]);
                    buttons[i].interactable = originalInteractable[i];
                }
                rematchParent.SetActive(originalRematchActive);
                selectedResultMember = originalMember;
                eventSystem.SetSelectedGameObject(originalSelection);
                UpdateMenuSelectionMarker();
            }
            Debug.Log($"[ResultFocusRecovery] synthetic=True checks={checks} passed={passed}");
            return passed;
        }
        /// <summary>
        /// Always true when control review mode is off. When it is on, the seed button must hold
        /// the EventSystem selection and the prompt must show the exclude-member label and fit.
        /// </summary>
        public bool DevelopmentResultControlReviewReady =>
            !developmentResultControlReview || (
            EventSystem.current?.currentSelectedGameObject == resultRematchSeedButton.gameObject &&
            menuSelectionPrompt.text.Contains("선택한 동료 제외") && MobileTextFits(menuSelectionPrompt));
        /// <summary>
        /// Re-renders party statuses right away so the review flag shows without waiting for
        /// another update.
        /// </summary>
        public void DevelopmentSetResultStatusReview(bool enabled)
        {
            developmentResultStatusReview = enabled;
            UpdateResultPartyStatuses(game.ContributionMvp);
        }
        /// <summary>
        /// Does nothing unless status review was turned on first. It shows the rematch group,
        /// enables and selects the seed button, and sets the flag that
        /// DevelopmentResultControlReviewReady then checks.
        /// </summary>
        public void DevelopmentFocusResultSeedReview()
        {
            if (!developmentResultStatusReview) return;
            resultRematchConfigText.transform.parent.gameObject.SetActive(true);
            developmentResultControlReview = true;
            resultRematchSeedButton.interactable = true;
            EventSystem.current?.SetSelectedGameObject(resultRematchSeedButton.gameObject);
        }
        /// <summary>
        /// Applies every RematchParticipantState value to every slot with a 999-second timer. Each
        /// card must fit, contain the status text from CombatHudText.ResultParticipantStatus, and
        /// keep the pedestal appearance valid.
        /// </summary>
        bool DevelopmentResultStatusesKoreanReady()
        {
            var originalMvp = game.ContributionMvp;
            try
            {
                foreach (RematchParticipantState state in System.Enum.GetValues(typeof(RematchParticipantState)))
                {
                    for (int variant = 0; variant < 2; variant++)
                    for (int slot = 0; slot < resultPartyMembers.Length; slot++)
                    {
                        ApplyResultMemberStatus(
                            slot, resultPartyMembers[slot], originalMvp, state, 999f);
                        if (!MobileTextFits(resultMemberButtonTexts[slot]) ||
                            !resultMemberButtonTexts[slot].text.Contains(
                                CombatHudText.ResultParticipantStatus(state, 999f)) ||
                            !resultVictoryStage.DevelopmentPedestalAppearanceReady)
                            return false;
                    }
                    // Because all slots share one state, the stage counters must equal the member
                    // count for the matching state and zero for the others. For example, with
                    // three members in Reconnect: reconnect 3, missing 0, late return 0.
                    int memberCount = resultPartyMembers.Length;
                    if (resultVictoryStage.ReconnectStatusCount !=
                            (state == RematchParticipantState.Reconnect ? memberCount : 0) ||
                        resultVictoryStage.MissingStatusCount !=
                            (state == RematchParticipantState.Missing ? memberCount : 0) ||
                        resultVictoryStage.LateReturnStatusCount !=
                            (state == RematchParticipantState.LateReturn ? memberCount : 0))
                        return false;
                }
                // Rounding rules the status text must keep: 0.1 seconds shows as 1초, and a
                // negative time shows as 0초.
                return CombatHudText.ResultParticipantStatus(
                           RematchParticipantState.Reconnect, 0.1f) == "재접속 1초" &&
                       CombatHudText.ResultParticipantStatus(
                           RematchParticipantState.Reconnect, -1f) == "재접속 0초";
            }
            finally
            {
                UpdateResultPartyStatuses(originalMvp);
            }
        }
        /// <summary>
        /// Renders rematch labels for 3 roles × 3 difficulties × 4 variants, 36 combinations in
        /// all, and checks Korean difficulty names, fit, and the seed and restart action labels. It
        /// then checks the selection prompt for every action button under every input scheme. It
        /// also checks the seed-entry prompt hints, a truth table for the seed control, and that
        /// the body text ends above the rematch panel.
        /// </summary>
        bool DevelopmentResultRematchKoreanReady()
        {
            var parent = resultRematchConfigText.transform.parent.gameObject;
            bool originalActive = parent.activeSelf;
            string originalSeedLabel = resultSeedSelectionLabel;
            string originalRestartLabel = resultRestartSelectionLabel;
            string originalPrompt = menuSelectionPrompt.text;
            var texts = new[]
            {
                resultRematchConfigText, resultRematchRoleText, resultRematchDifficultyText,
                resultRematchSeedText, resultRestartText,
            };
            var originalTexts = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
                originalTexts[i] = texts[i].text;
            try
            {
                parent.SetActive(true);
                foreach (HeroRoleId role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
                foreach (ExpeditionDifficultyId difficulty in new[]
                         {
                             ExpeditionDifficultyId.Story, ExpeditionDifficultyId.Standard,
                             ExpeditionDifficultyId.Ascendant,
                         })
                for (int variant = 0; variant < 4; variant++)
                {
                    // Variant 0 passes 0 in the fourth argument and the others pass 3. Only
                    // variant 1 passes 999 seconds, and only variant 3 passes a long name. Even
                    // variants set the boolean, which selects the cancel form of the restart
                    // label.
                    SetResultRematchLabels(role, difficulty, 999999,
                        variant == 0 ? 0 : 3,
                        variant == 1 ? 999f : 0f,
                        variant == 3 ? "WWWWWWWWWWWWWWWWWW" : string.Empty,
                        variant % 2 == 0, 3, 3);
                    if (!resultRematchConfigText.text.Contains(
                               ExpeditionDifficultyCatalog.KoreanName(difficulty)) ||
                        !resultRematchDifficultyText.text.Contains(
                               ExpeditionDifficultyCatalog.KoreanName(difficulty)))
                        return false;
                    foreach (var text in texts)
                        if (!MobileTextFits(text))
                        {
                            Debug.Log($"[ResultRematchText] failed={text.name} size={text.preferredWidth:0.0}x{text.preferredHeight:0.0}/{text.rectTransform.rect.size}");
                            return false;
                        }
                    // The expected seed-button action for each variant, in the same order as the
                    // arguments above.
                    string expectedAction = variant switch
                    {
                        0 => "다음 탐험 시드 변경",
                        1 => "동료 재접속 대기",
                        2 => "제외할 동료 선택",
                        _ => "선택한 동료 제외",
                    };
                    string expectedRestart = variant % 2 == 0 ? "다시 탐험 준비 취소" : "다시 탐험 준비";
                    if (SelectedActionLabel(resultRematchSeedButton) != expectedAction ||
                        SelectedActionLabel(restartButton) != expectedRestart)
                        return false;
                    foreach (var actionButton in new[]
                             {
                                 resultRematchRoleButton, resultRematchDifficultyButton,
                                 resultRematchSeedButton, restartButton,
                             })
                    {
                        foreach (InputPromptScheme scheme in
                                 System.Enum.GetValues(typeof(InputPromptScheme)))
                        {
                            // On mobile the expected confirm hint is touch for every scheme and no
                            // menu hint is required. A label equal to the button's object name
                            // means a localized label was missing.
                            menuSelectionPrompt.text = FormatSelectionPrompt(
                                SelectedActionLabel(actionButton), false, scheme,
                                Application.isMobilePlatform);
                            string expectedConfirm = Application.isMobilePlatform
                                ? "터치: 실행"
                                : scheme switch
                                {
                                    InputPromptScheme.KeyboardMouse => "Enter: 실행",
                                    InputPromptScheme.PlayStation => "×: 실행",
                                    _ => "A: 실행",
                                };
                            string expectedMenu = Application.isMobilePlatform
                                ? string.Empty
                                : scheme switch
                                {
                                    InputPromptScheme.KeyboardMouse => "Esc: 메뉴",
                                    InputPromptScheme.PlayStation => "OPTIONS: 메뉴",
                                    _ => "≡: 메뉴",
                                };
                            if (!MobileTextFits(menuSelectionPrompt) ||
                                SelectedActionLabel(actionButton) == actionButton.name ||
                                !menuSelectionPrompt.text.Contains(expectedConfirm) ||
                                (!Application.isMobilePlatform &&
                                 !menuSelectionPrompt.text.Contains(expectedMenu)))
                                return false;
                        }
                    }
                    // Seed text entry uses start and stop hints in place of the normal confirm and
                    // menu hints. Here the platform argument is fixed to false, so these are
                    // always desktop strings.
                    if (!FormatSelectionPrompt("원정 시드", true,
                            InputPromptScheme.KeyboardMouse, false)
                            .Contains("Enter: 입력 시작 · Esc: 입력 종료") ||
                        !FormatSelectionPrompt("원정 시드", true,
                            InputPromptScheme.PlayStation, false)
                            .Contains("×: 입력 시작 · ○: 입력 종료") ||
                        !FormatSelectionPrompt("원정 시드", true,
                            InputPromptScheme.Xbox, false)
                            .Contains("A: 입력 시작 · B: 입력 종료"))
                        return false;
                }
                // Checks all 16 input combinations. The control is allowed only with interaction
                // and either seedBit 0 or both the DPI and fit flags. For example, (true, 1, true,
                // false) must be refused.
                foreach (bool interaction in new[] { false, true })
                foreach (int seedBit in new[] { 0, 1 })
                foreach (bool seedDpi in new[] { false, true })
                foreach (bool fits in new[] { false, true })
                {
                    bool expected = interaction && (
                        seedBit == 0 || (seedDpi && fits));
                    if (CanUseResultSeedControl(interaction, seedBit, seedDpi, fits) != expected)
                        return false;
                }
                // Compares world y of the body text's bottom edge with the rematch panel's top
                // edge. The body must end at least one unit above the panel so the two never
                // overlap.
                var lastLine = resultBodyText.rectTransform;
                var panel = parent.GetComponent<RectTransform>();
                float lastLineBottom = lastLine.TransformPoint(new Vector3(
                    0f, lastLine.rect.yMin, 0f)).y;
                float panelBottom = panel.TransformPoint(new Vector3(
                    0f, panel.rect.yMax, 0f)).y;
                return lastLineBottom >= panelBottom + 1f;
            }
            finally
            {
                // Restores every label, both cached selection labels and the prompt before putting
                // the rematch group back to its saved visibility.
                for (int i = 0; i < texts.Length; i++)
                    texts[i].text = originalTexts[i];
                resultSeedSelectionLabel = originalSeedLabel;
                resultRestartSelectionLabel = originalRestartLabel;
                menuSelectionPrompt.text = originalPrompt;
                parent.SetActive(originalActive);
            }
        }
        /// <summary>
        /// Requires a contrast ratio of at least 4.5 for each of seven text colours on each role's
        /// card background, both normal and pressed. The ratio is (text luminance + 0.05) /
        /// (background luminance + 0.05), so text darker than the background always fails. For
        /// white text (luminance 1) the background luminance must be at most about 0.183.
        /// </summary>
        bool DevelopmentResultCardContrastReady()
        {
            foreach (HeroRoleId role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            foreach (bool pressed in new[] { false, true })
            {
                var button = ResultMemberBackground(
                    HeroRoleCatalog.Get(role).AccentColor, pressed);
                foreach (var text in new[]
                         {
                             Color.white, new Color(0.3f, 1f, 0.65f), new Color(1f, 0.72f, 0.2f),
                             new Color(1f, 0.28f, 0.32f), new Color(0.72f, 0.48f, 1f),
                             new Color(0.55f, 0.58f, 0.65f), new Color(0.55f, 0.78f, 1f),
                         })
                    if ((RelativeLuminance(text) + 0.05f) /
                        (RelativeLuminance(button) + 0.05f) < 4.5f)
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the references before Build because Build passes game to the child HUD components
        /// it creates. The consent and language UI are built after the main canvas exists.
        /// </summary>
        public void Initialize(AscentGame targetGame, MobileCombatInput targetInput)
        {
            game = targetGame;
            mobileInput = targetInput;
            Build();
            if (TesterDiagnostics.CanOfferInGameConsent) BuildTesterConsent();
            BuildLanguagePicker();
        }

        /// <summary>
        /// Builds every HUD and menu panel in a fixed order, then hides the decision panels so play
        /// starts with only the HUD showing. Panels that AscentWorldUi manages are registered right
        /// after the builder that creates them, since registration reads fields those builders
        /// assign.
        /// </summary>
        void Build()
        {
            // The event system and gamepad support come first because the menus built below depend
            // on input and selection.
            EnsureEventSystem();
            if (GetComponent<PcGamepadSupport>() == null) gameObject.AddComponent<PcGamepadSupport>();
            if (defaultFont is null) defaultFont = AscentUiFonts.Body;

            // ScreenSpaceOverlay lets DevelopmentResultBackdropReady convert corners with a null
            // camera. Sorting order 100 places this canvas above lower-ordered overlay canvases.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = hudScaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = UiScaleSettings.ReferenceResolution;
            // A match value of 0.5 blends width and height equally when scaling from the reference
            // resolution.
            scaler.matchWidthOrHeight = 0.5f;
            UiScaleSettings.Changed += ApplyUiScale;
            gameObject.AddComponent<GraphicRaycaster>();

            // The safe-area root is created and sized before any panel so the panels can be
            // parented inside it.
            safeRoot = CreateRect("Safe Area", transform);
            ApplySafeArea();
            gameObject.AddComponent<ProtectedCharacterLocatorHud>().Initialize(game, safeRoot, defaultFont);
            BuildStatusPanel();
            BuildPerfectDodgeRewardPopup();
            BuildPartyPanel();
            var worldUi = gameObject.AddComponent<AscentWorldUi>();
            worldUi.Initialize(game, safeRoot, defaultFont);
            worldUi.RegisterEdgeGuidanceHud(statusPanel);
            worldUi.RegisterCombatStatusHud(statusPanel);
            worldUi.RegisterPartyHud(partyPanel);
            BuildNetworkPanel();
            BuildInternetControls();
            BuildLobbyBrowserPanel();
            BuildInvitePanel();
            BuildPauseButton();
            // The pause and settings buttons exist only after BuildPauseButton, so they are
            // registered here rather than with the earlier panels.
            worldUi.RegisterEdgeGuidanceHud(pauseButton.GetComponent<RectTransform>());
            worldUi.RegisterEdgeGuidanceHud(settingsButton.GetComponent<RectTransform>());
            BuildGuide();
            worldUi.RegisterEdgeGuidanceHud(((Graphic)compactGuideBackdrop).rectTransform);
            worldUi.RegisterFullCombatGuideHud(fullGuideReservation);
            BuildMobileControls();
            // Mobile controls are registered for edge guidance only on mobile platforms, one
            // registration per direct child of mobileRoot.
            if (Application.isMobilePlatform)
                foreach (Transform child in mobileRoot)
                    worldUi.RegisterEdgeGuidanceHud(child as RectTransform);
            BuildReviveDirectionIndicator();
            // The lambda reads reviveScreenDirection at each call, so the world UI always gets the
            // current direction and not a copy taken at build time.
            worldUi.RegisterReviveDirectionHud(reviveDirectionRoot, () => reviveScreenDirection);
            BuildHeroPanel();
            BuildCharacterShowcasePanel();
            BuildHubPanel();
            BuildUpgradePanel();
            BuildRoutePanel();
            BuildResultPanel();
            BuildSettingsPanel();
            BuildPausePanel();
            BuildBossRuneResultPopup();
            BuildHeroIntroOverlay();
            BuildRoomTransitionOverlay();
            BuildRecoveryTransitionOverlay();
            BuildControllerConnectionOverlay();
            BuildMenuSelectionMarker();
            BuildControllerDiagnostics();
            worldUi.RegisterConnectionNoticeHud(
                controllerConnectionPanel, LayoutControllerConnectionNotice);
            recoveryWorldUi = worldUi;
            worldUi.RegisterRecoveryNoticeHud(recoveryCompletePanel, LayoutRecoveryCompleteNotice);
            // Every decision and overlay panel starts hidden. Other code turns them on when the
            // game reaches those states.
            heroPanel.gameObject.SetActive(false);
            showcasePanel.gameObject.SetActive(false);
            hubPanel.gameObject.SetActive(false);
            upgradePanel.gameObject.SetActive(false);
            routePanel.gameObject.SetActive(false);
            resultPanel.gameObject.SetActive(false);
            settingsPanel.gameObject.SetActive(false);
            pausePanel.gameObject.SetActive(false);
            pauseBackdrop.gameObject.SetActive(false);
            quitBackdrop.gameObject.SetActive(false);
            heroIntroPanel.gameObject.SetActive(false);
            roomTransitionPanel.gameObject.SetActive(false);
            recoveryTransitionPanel.gameObject.SetActive(false);
            controllerConnectionPanel.gameObject.SetActive(false);
            // Unsubscribing before subscribing keeps a single handler attached even if Build runs
            // more than once.
            PcGamepadSupport.GamepadConnectionChanged -= HandleGamepadConnectionChanged;
            PcGamepadSupport.GamepadConnectionChanged += HandleGamepadConnectionChanged;
            // Pause-quit validation returns early, so none of the command-line capture modes below
            // can start alongside it.
            if (DevelopmentStorageScope.PauseQuitValidation)
            {
                StartCoroutine(RunPauseQuitSmoke());
                return;
            }
            // Only the first matching mode starts, checked in this order. The Bram face capture
            // reports and then quits with exit code 2 instead of starting a coroutine.
            string[] args = System.Environment.GetCommandLineArgs();
            if (System.Array.IndexOf(args, "-ascentBramFaceCapture") >= 0)
            {
                BramReviewedFaceRetirement.Report("-ascentBramFaceCapture");
                Application.Quit(2);
            }
            else if (System.Array.IndexOf(args, "-ascentPreviewWindowResizeSmoke") >= 0)
            {
                StartCoroutine(RunPreviewWindowResizeSmoke());
            }
            else if (System.Array.IndexOf(args, "-ascentPreviewPixelDensityCapture") >= 0)
            {
                StartCoroutine(RunPreviewPixelDensityCapture());
            }
            else if (DevelopmentStorageScope.HubKoreanVisualValidation)
            {
                StartCoroutine(RunHubKoreanVisualCapture());
            }
            else if (System.Array.IndexOf(args, "-ascentCharacterShowcaseSmoke") >= 0)
                StartCoroutine(RunCharacterShowcaseSmoke());
            else if (System.Array.IndexOf(args, "-ascentCharacterShowcaseCapture") >= 0)
                StartCoroutine(RunCharacterShowcaseCapture());
        }
    }
}
