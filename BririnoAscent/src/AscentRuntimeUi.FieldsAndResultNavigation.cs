/*
 * Holds the fields behind the runtime HUD and menus, and wires gamepad navigation on the result
 * screen together with a marker that outlines the selected menu control. ConfigureResultNavigation
 * fills the four-slot action row and links it vertically to the three party-member buttons, using
 * AvailableResultRowTarget to skip controls that cannot take focus.
 * DevelopmentProbeResultNavigation goes through every visibility and interactability layout of
 * those seven buttons. For each layout it rebuilds the links, sends synthetic move events and
 * checks that every focusable button can reach every other, then restores the original state.
 * BuildMenuSelectionMarker must run before UpdateMenuSelectionMarker, which otherwise does
 * nothing; the update call sizes the frame and prompt around the current selection.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        RectTransform controllerDiagnosticsRoot, menuSelectionFrame, menuSelectionPromptRoot;
        Text controllerDiagnosticsText, menuSelectionPrompt;
        int diagnosticMoves, diagnosticMenus, diagnosticActions, diagnosticSelections;
        int diagnosticSubmitRaw, diagnosticSubmitAction, diagnosticClicks;
        GameObject diagnosticLastSelection;
        bool diagnosticStickHeld, diagnosticsVisible;
        RectTransform expeditionRoutingRoot;
        int announcementSerial;
        Button fontNoticesButton, fontNoticesCloseButton;
        RectTransform fontNoticesBackdrop, fontNoticesPanel;
        ScrollRect fontNoticesScroll;
        Text fontNoticesBody;
        Button internetModeButton, internetCopyButton, voiceEnableButton, voiceDeviceButton, voiceListenButton;
        RectTransform internetModeRoot, internetRoomRoot;
        Text internetModeText, internetRoomText, voiceStatusText, voiceEnableText, voiceListenText;
        PrivateVoiceChat voiceChat;
        Button languageButton;
        Text languageCaption;
        RectTransform languageOptions;
        bool languageOptionsVisible, languageSaveFailed;
        RectTransform testerConsentRoot;
        Text testerConsentBody;
        GameObject testerConsentPreviousSelection;
        float testerConsentReadyAt;
        bool testerConsentSaveFailed;
        AscentGame game;
        MobileCombatInput mobileInput;
        RectTransform safeRoot, mobileRoot, specialistRelicVoteRoot;
        Text specialistRelicVoteTitle;
        Text titleText, statusText, abilityText, healthText, waveText, buildText, combatEventText;
        RectTransform partyBoonStrip;
        Text bossRuneResultText, dodgeRewardText;
        Text partyTitleText, guideText;
        RectTransform fullGuideReservation;
        Image compactGuideBackdrop;
        Text pauseText, attackText, dashText, skillText, reviveText;
        RectTransform reviveDirectionRoot;
        Vector2 reviveScreenDirection;
        Text reviveDirectionArrow, reviveDirectionText;
        Text resultTitleText, resultBodyText, resultRewardText, resultMasteryText, resultRecordText, resultContributionText;
        RectTransform resultVictoryViewport, resultBackdrop;
        Text resultRestartText, resultRematchConfigText, resultRematchRoleText, resultRematchDifficultyText, resultRematchSeedText;
        Button resultRematchRoleButton, resultRematchDifficultyButton, resultRematchSeedButton;
        /// <summary>
        /// Fixed slot order is role, difficulty, seed, restart; ConfigureResultNavigation depends
        /// on restart being index 3.
        /// </summary>
        readonly Button[] resultActionRow = new Button[4];
        /// <summary>
        /// Holds one button per party member; index i sits above action slot i, so restart has no
        /// member directly above it.
        /// </summary>
        readonly Button[] resultMemberButtons = new Button[3];
        ResultPartyMemberSnapshot[] resultPartyMembers;
        /// <summary>
        /// selectedResultMember chooses where restart moves on Up, after it is clamped into 0..2.
        /// </summary>
        int selectedResultMember, resultDetailSelections;
        int expectedResultCosmeticSignature, expectedResultParticipantMask, expectedResultParticipantCount;
        Text heroIntroTitleText, heroIntroSkillText;
        Image heroIntroIdentityPlate, heroIntroIdentityAccent;
        RectTransform heroIntroIdentityRoot;
        Text roomTransitionTitleText, roomTransitionBodyText;
        Image healthFill, dodgeRewardAccent, bossRuneResultAccent;
        CanvasGroup dodgeRewardCanvas, bossRuneResultCanvas;
        RectTransform dodgeRewardRoot, bossRuneResultRoot;
        RectTransform comboRoot;
        Image comboFill;
        Text comboText;
        Button pauseButton, settingsButton, attackButton, dashButton, skillButton, reviveButton, firstHeroButton, firstUpgradeButton, firstRouteButton, restartButton;
        Button hubOpenButton, hubCloseButton;
        Button showcaseOpenButton, showcaseCloseButton, showcaseStartButton, showcaseLineupButton;
        Button showcaseConfirmationButton;
        Text showcaseLineupText, showcaseConfirmationText;
        Text showcaseConfirmationGlyphText;
        RectTransform showcaseConfirmationGlyphOuter, showcaseConfirmationGlyphInner;
        Image showcaseConfirmationProgressFill;
        Button continueButton;
        Text continueText;
        Button resumeButton, pauseSettingsButton, uiScaleButton;
        Text uiScaleText;
        CanvasScaler hudScaler;
        Button pauseQuitButton, quitCancelButton, quitConfirmButton;
        RectTransform pauseBackdrop, quitBackdrop, quitConfirmationPanel;
        Text quitBodyText;
        bool fallbackPauseVisible, quitConfirmationVisible, quitRequested;
        GameObject pauseReturnSelection;
        float quitConfirmReadyAt;
        Button pauseLeaveButton;
        Text pauseLeaveText;
        Text pauseTitleText;
        Text pauseControlsHintText;
        HeroPreviewStage heroPreviewStage;
        ResultVictoryStage resultVictoryStage;
        RectTransform heroPanel, hubPanel, showcasePanel, showcaseFrame, upgradePanel, routePanel, resultPanel, resultRewardCard, resultMasteryCard;
        Image resultMasteryFill;
        CanvasGroup resultPanelCanvas, resultRewardCanvas, resultMasteryCanvas;
        RectTransform settingsPanel, settingsControllerRoot, settingsNoteRoot, settingsFocusRoot;
        CanvasGroup settingsFocusCanvas;
        Image settingsDeadzoneRawFill, settingsDeadzoneFilteredFill;
        RectTransform settingsDeadzoneMarker;
        Text settingsNoteText;
        Text graphicsSaveHintText;
        RectTransform displayConfirmationRoot, displayConfirmationPanel;
        Text displayConfirmationCountdown;
        Button displayKeepButton, displayRevertButton;
        GameObject displayPreviousSelection;
        GameObject lastSettingsFocusedObject;
        bool? lastSettingsPromptGamepad;
        float settingsPreviewMessageUntil, nextSettingsAudioPreviewTime;
        bool rebindProfileGamepad;
        float developmentDeadzonePreviewUntil;
        Vector2 developmentDeadzonePreviewInput;
        RectTransform pausePanel, statusPanel, heroIntroPanel;
        RectTransform roomTransitionPanel;
        RectTransform recoveryTransitionPanel, recoveryCompletePanel;
        AscentWorldUi recoveryWorldUi;
        Text recoveryCompleteTitle, recoveryCompleteBody;
        Image recoveryCompleteProgress;
        RectTransform controllerConnectionPanel;
        Text controllerConnectionTitleText, controllerConnectionBodyText;
        float controllerConnectionVisibleUntil;
        bool controllerFallbackAcknowledged;
        bool controllerNoticeConnected;
        bool developmentHoldControllerNoticeBody;
        Gamepad reconnectResumeDevice;
        bool reconnectResumeNeedsNeutral;
        EventSystem reconnectNavigationSystem;
        bool reconnectNavigationPreviouslyEnabled;
        RectTransform recoveryGlyphOuter, recoveryGlyphInner;
        CanvasGroup recoveryTransitionCanvas;
        Image recoveryTransitionBackdrop;
        Text recoveryTransitionTitleText, recoveryTransitionStageText, recoveryTransitionDetailText;
        Text recoveryTransitionInputText;
        Image recoveryTransitionProgressFill;
        HostRecoveryTransitionStage recoveryDisplayedStage;
        int recoveryDisplayedSequence;
        RectTransform networkPanel;
        RectTransform lobbyBrowserPanel;
        RectTransform partyPanel;
        int partyPanelBaseSiblingIndex;
        bool partyHudLoweredForCombat, partyHudWarningUnderPanel;
        float partyHudEnemyRevealUntil;
        bool developmentForceOpaquePartyBackdrops;
        float partyHudNextPlacementCheck, partyHudLastPlacementSwitch;
        float partyHudUpperOcclusion, partyHudLowerOcclusion;
        Rect partyHudUpperScreenRect, partyHudLowerScreenRect;
        int partyHudCombatSwitches, partyHudEmergencySwitches;
        Slider masterVolumeSlider, sfxVolumeSlider, musicVolumeSlider, gamepadDeadzoneSlider;
        Button motionFeedbackButton, frameRateButton, colorVisionButton;
        Button keyboardBindingProfileButton, gamepadBindingProfileButton;
        Text keyboardBindingProfileText, gamepadBindingProfileText;
        Text rebindHintText;
        Button resetProfileBindingsButton, resetBindingsButton;
        Button localReportButton;
        Text localReportLabel;
        bool developmentReportMenuCapture;
        HoldConfirmButton resetAllBindingsHold;
        Toggle hapticsToggle;
        Text motionFeedbackText, frameRateText, colorVisionText;
        RectTransform graphicsSettingsRoot;
        CanvasGroup heroIntroCanvas;
        InputField networkAddressInput, runSeedInput;
        Text networkStatusText, networkLobbyPreviewText;
        Text difficultyDescriptionText, metaProgressionText, hubVaultText, hubRoleText, hubMessageText, showcaseRoleText, showcaseControlHintText, routeHistoryText;
        Button networkHostButton, networkJoinButton, networkLeaveButton, networkCopyButton, networkInviteButton, networkBrowseButton;
        Button lobbyFilterButton;
        Text lobbyFilterText;
        bool lobbyBrowserVisible;
        Text networkLeaveText;
        RectTransform invitePanel;
        Text inviteText;
        Button inviteAcceptButton, inviteDeclineButton;
        Button partyReadyButton;
        Text partyReadyText;
        Button partyLockButton;
        Text partyLockText;
        Button partyTransferButton;
        Text partyTransferText;
        NetworkSessionLauncher networkSession;
        bool settingsVisible, settingsPausedGame;
        bool networkPauseVisible;
        float networkLeaveConfirmUntil;
        bool hubVisible;
        bool showcaseVisible, showcaseLeftTriggerHeld, showcaseRightTriggerHeld;
        bool showcaseExpeditionConfirming;
        bool showcaseConfirmationCommitsExpedition, showcaseConfirmationSkipRequested;
        bool showcaseLaunchResourcesPrepared;
        float showcaseConfirmationStartedAt;
        HeroRoleId showcaseConfirmationRole;
        bool wasChoosingHero, wasCombatChrome;
        float partyRefreshRemaining, combatGuideVisibleUntil;
        HeroRoleId hubRole, showcaseRole;
        IxdetraCosmeticId showcaseCosmetic;
        Rect lastSafeArea;
        Vector2Int lastScreenSize;
        int lastSurvivalSequence, lastBossRuneResultSequence, lastBossTargetHandoffSequence;
        float bossRuneResultEventDeadline, bossTargetHandoffEventDeadline;
        int lastRecoveryTransitionSequence;
        float combatEventVisibleUntil, bossRuneResultVisibleUntil, dodgeRewardVisibleUntil;
        float resultRevealStartTime;
        bool resultWasVisible;
        /// <summary>
        /// Static, so every instance of this UI shares it.
        /// </summary>
        static Font defaultFont;
        bool developmentResultStatusReview, developmentResultControlReview;
        bool rescueVitalReadoutWasDowned;
        float vitalReadoutHealth, vitalReadoutMaxHealth;
        bool vitalReadoutWasProtected;
        bool abilityReadoutWasDashing, abilityReadoutHadDodgeBonus, abilityReadoutDashBuffered;
        float abilityReadoutDashRemaining, abilityReadoutSkillRemaining;
        /// <summary>
        /// A reused buffer for GetWorldCorners, which fills exactly four corners, so no array is
        /// allocated on each marker update.
        /// </summary>
        readonly Vector3[] menuSelectionCorners = new Vector3[4];

        void ConfigureResultNavigation()
        {
            // The row is rebuilt on every call so that the probe and the live screen both read the
            // current button references.
            resultActionRow[0] = resultRematchRoleButton;
            resultActionRow[1] = resultRematchDifficultyButton;
            resultActionRow[2] = resultRematchSeedButton;
            resultActionRow[3] = restartButton;
            // The loops below overwrite only selectOnDown on member buttons and selectOnUp on
            // action buttons, so all other links from the row setup are kept.
            ConfigureChoiceRow(resultMemberButtons, null);
            ConfigureChoiceRow(resultActionRow, null);

            // Hidden history cards and never-shipped rematch controls must not
            // act as walls or fallback targets. Each row wraps across only its
            // currently reachable actions.
            for (int i = 0; i < resultMemberButtons.Length; i++)
            {
                Button button = resultMemberButtons[i];
                if (!CanFocusResultControl(button)) continue;
                Navigation navigation = button.navigation;
                // Down from member i goes to action i, or to the next focusable action after it,
                // wrapping. For example, member 1 with difficulty hidden goes to seed. If no
                // action is focusable, the link points back at the button itself instead of
                // nowhere.
                navigation.selectOnDown = AvailableResultRowTarget(resultActionRow, i) ?? button;
                button.navigation = navigation;
            }

            for (int i = 0; i < resultActionRow.Length; i++)
            {
                Button button = resultActionRow[i];
                if (!CanFocusResultControl(button)) continue;

                Navigation navigation = button.navigation;
                // Restart has no member above it, so Up returns to the selected member. A stored
                // value of 5 clamps to member 2, and if that member is hidden the search wraps to
                // member 0. Other actions go Up to the member in the same column.
                navigation.selectOnUp = AvailableResultRowTarget(
                    resultMemberButtons, i == 3 ? Mathf.Clamp(selectedResultMember, 0, 2) : i) ?? button;
                button.navigation = navigation;
            }
        }

        /// <summary>
        /// Scans the row once from start, wrapping with modulo, and returns the first focusable
        /// button, or null if none is focusable. With a row of length 4 and start 3 it checks 3, 0,
        /// 1 and 2.
        /// </summary>
        static Button AvailableResultRowTarget(Button[] row, int start)
        {
            for (int offset = 0; offset < row.Length; offset++)
            {
                Button button = row[(start + offset) % row.Length];
                if (CanFocusResultControl(button)) return button;
            }
            return null;
        }

        /// <summary>Synthesizes MoveEvents through every 7-bit victory/rematch
        /// availability layout. This is layout-only: it never submits or mutates
        /// the run.</summary>
        public bool DevelopmentProbeResultNavigation()
        {
            // The probe runs only while the result panel is the active decision panel with no
            // settings or pause overlay; otherwise it returns false before changing anything.
            EventSystem events = EventSystem.current;
            if (events == null || ActiveDecisionPanel() != resultPanel ||
                settingsVisible || PauseMenuOpen) return false;

            // Bit i of the mask controls buttons[i], so seven buttons give 128 masks per
            // availability mode.
            Button[] buttons =
            {
                resultMemberButtons[0], resultMemberButtons[1], resultMemberButtons[2],
                resultRematchRoleButton, resultRematchDifficultyButton,
                resultRematchSeedButton, restartButton
            };
            // These snapshots let the finally block put every button back exactly as it was, even
            // when a check fails partway through.
            bool[] active = new bool[buttons.Length], interactable = new bool[buttons.Length];
            for (int i = 0; i < buttons.Length; i++)
            {
                active[i] = buttons[i].gameObject.activeSelf;
                interactable[i] = buttons[i].interactable;
            }
            // The parent of the rematch config text is hidden in mode 2, and its original state is
            // restored at the end.
            GameObject rematchText = resultRematchConfigText.transform.parent.gameObject;
            bool rematchTextActive = rematchText.activeSelf;
            GameObject originalSelection = events.currentSelectedGameObject;
            // Compared at the end to show that the synthetic moves did not count as detail
            // selections.
            int originalDetails = DevelopmentResultDetailSelections;
            MoveDirection[] directions = { MoveDirection.Up, MoveDirection.Down,
                                           MoveDirection.Left, MoveDirection.Right };
            // Records, for each origin and direction, the index of the button reached, or -1 when
            // the selection left this set.
            int[,] targets = new int[buttons.Length, directions.Length];
            bool passed = true;
            int layouts = 0, moves = 0;
            try
            {
                // Mode 2 hides the whole row inside the persistent completion
                // card, so its three row buttons remain in the canonical grid
                // instead of falling through a runtime Auto connection.
                for (int availabilityMode = 0; availabilityMode < 3; availabilityMode++)
                {
                for (int mask = 0; mask < (1 << buttons.Length); mask++)
                {
                    // Mode 0 shows every button and marks unavailable ones non-interactable. Mode
                    // 1 hides unavailable buttons and leaves the shown ones interactable. Mode 2
                    // is mode 0 with the rematch text hidden.
                    rematchText.SetActive(availabilityMode != 2);
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        bool available = (mask & (1 << i)) != 0;
                        // For example, in mode 1 with mask 0b1000001, only member 0 and restart
                        // are shown.
                        bool presented = availabilityMode != 1 || available;
                        buttons[i].gameObject.SetActive(presented);
                        buttons[i].interactable = availabilityMode == 1 || available;
                    }
                    // Navigation is rebuilt for each layout, exactly as the live screen would
                    // rebuild it after availability changes.
                    ConfigureResultNavigation();
                    layouts++;
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        if (!CanFocusResultControl(buttons[i])) continue;
                        for (int direction = 0; direction < directions.Length; direction++)
                        {
                            // The origin is reselected before each direction, because the previous
                            // move changed the current selection.
                            events.SetSelectedGameObject(buttons[i].gameObject);
                            // The move goes straight to the button's IMoveHandler, so the
                            // Selectable follows its configured navigation without any real input.
                            ExecuteEvents.Execute<IMoveHandler>(
                                buttons[i].gameObject,
                                new AxisEventData(events) { moveDir = directions[direction] },
                                ExecuteEvents.moveHandler);
                            Button actual = events.currentSelectedGameObject == null
                                ? null : events.currentSelectedGameObject.GetComponent<Button>();
                            // IndexOf returns -1 for a null selection or for any object outside
                            // the seven buttons.
                            int actualIndex = Array.IndexOf(buttons, actual);
                            moves++;
                            targets[i, direction] = actualIndex;
                            // The first move that leaves the set or lands on an unfocusable button
                            // fails the layout; both loops stop and the mask is logged.
                            if (actualIndex < 0 || !CanFocusResultControl(actual))
                            {
                                passed = false;
                                break;
                            }
                        }
                        if (!passed) break;
                    }
                    if (!passed)
                    {
                        Debug.LogError("[ResultNavigation] invalid target mode=" +
                            availabilityMode + " mask=" + mask);
                        break;
                    }

                    // Closure matters as well as local order: every focusable
                    // button must be reachable from every other one.
                    for (int origin = 0; origin < buttons.Length; origin++)
                    {
                        if (!CanFocusResultControl(buttons[origin])) continue;
                        // reached is a bitset of the buttons reachable from origin. It holds only
                        // focusable buttons, because every recorded target passed the check above.
                        // Stale entries left in targets for buttons skipped in earlier masks are
                        // therefore never read.
                        int reached = 1 << origin;
                        // Seven passes are enough, because a path among seven buttons needs at
                        // most six hops and each pass extends every known path by one hop.
                        for (int iteration = 0; iteration < buttons.Length; iteration++)
                        {
                            for (int source = 0; source < buttons.Length; source++)
                                if ((reached & (1 << source)) != 0)
                                    for (int d = 0; d < directions.Length; d++)
                                        reached |= 1 << targets[source, d];
                        }
                        for (int i = 0; i < buttons.Length; i++)
                            if (CanFocusResultControl(buttons[i]) && (reached & (1 << i)) == 0)
                                passed = false;
                    }
                    if (!passed)
                    {
                        Debug.LogError("[ResultNavigation] unreachable button mode=" +
                            availabilityMode + " mask=" + mask);
                        break;
                    }
                }
                }
                // Three modes times 128 masks make 384 layouts. Any early break leaves the count
                // short, so it also fails the probe. The run must still be complete afterwards.
                passed &= layouts == 384 && DevelopmentResultDetailSelections == originalDetails && game.IsRunComplete;
            }
            finally
            {
                // Restores visibility and interactability before navigation is rebuilt, so the
                // links match the real layout again.
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttons[i].gameObject.SetActive(active[i]);
                    buttons[i].interactable = interactable[i];
                }
                rematchText.SetActive(rematchTextActive);
                ConfigureResultNavigation();
                // Restores the selection and refreshes the marker, because the probe moved focus
                // hundreds of times.
                events.SetSelectedGameObject(originalSelection);
                UpdateMenuSelectionMarker();
            }
            // Reports the layouts and moves actually tried, so a failure shows how far the probe
            // got.
            Debug.Log("[ResultNavigation] syntheticMoveEvents=True layouts=" + layouts +
                " moves=" + moves + " passed=" + passed);
            return passed;
        }

        void BuildMenuSelectionMarker()
        {
            // The frame and prompt are children of safeRoot, so UpdateMenuSelectionMarker can
            // place them using coordinates in safeRoot's local space.
            menuSelectionFrame = CreateRect("Menu Selection Frame", safeRoot);
            // The CanvasGroup and the raycastTarget flags below keep the outline and prompt from
            // catching pointer input meant for the control underneath.
            CanvasGroup group = menuSelectionFrame.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            Color activeColor = new Color(0.65f, 1f, 0.35f, 1f);
            // Each edge is a bar 4 units thick, anchored along one side of the frame. The top bar
            // spans the full width, and its offsetMin of -4 extends it downward from the top edge.
            RectTransform top = CreatePanel("Top", menuSelectionFrame, activeColor);
            top.anchorMin = new Vector2(0f, 1f); top.anchorMax = Vector2.one;
            top.offsetMin = new Vector2(0f, -4f); top.offsetMax = Vector2.zero;
            RectTransform bottom = CreatePanel("Bottom", menuSelectionFrame, activeColor);
            bottom.anchorMin = Vector2.zero;
            bottom.anchorMax = new Vector2(1f, 0f);
            bottom.offsetMin = Vector2.zero;
            bottom.offsetMax = new Vector2(0f, 4f);
            RectTransform left = CreatePanel("Left", menuSelectionFrame, activeColor);
            left.anchorMin = Vector2.zero; left.anchorMax = new Vector2(0f, 1f);
            left.offsetMin = Vector2.zero; left.offsetMax = new Vector2(4f, 0f);
            RectTransform right = CreatePanel("Right", menuSelectionFrame, activeColor);
            right.anchorMin = new Vector2(1f, 0f); right.anchorMax = Vector2.one;
            right.offsetMin = new Vector2(-4f, 0f); right.offsetMax = Vector2.zero;
            foreach (RectTransform edge in new[] { top, bottom, left, right })
                edge.GetComponent<Image>().raycastTarget = false;
            // The prompt uses a nearly opaque dark panel, so the action label stays readable over
            // any menu art.
            menuSelectionPromptRoot = CreatePanel("Menu Selection Prompt", safeRoot,
                new Color(0.012f, 0.02f, 0.035f, 0.96f));
            menuSelectionPromptRoot.GetComponent<Image>().raycastTarget = false;
            menuSelectionPrompt = CreateText("Selected Action", menuSelectionPromptRoot,
                22, TextAnchor.MiddleCenter, activeColor, true);
            Stretch(menuSelectionPrompt.rectTransform, 6f);
        }

        void UpdateMenuSelectionMarker()
        {
            // Does nothing until BuildMenuSelectionMarker has created the frame.
            if (menuSelectionFrame == null) return;
            Selectable selected = EventSystem.current?.currentSelectedGameObject?
                .GetComponent<Selectable>();
            RectTransform activePanel = ActiveDecisionPanel();
            // The marker shows only during hero choice or on an active decision panel, with no
            // settings, pause or quit overlay open. The selection must be active, interactable and
            // inside the active panel, or inside safeRoot when no panel is active.
            bool visible = game != null && (game.ChoosingHero || activePanel != null)
                && !settingsVisible && !PauseMenuOpen && !quitConfirmationVisible && selected != null
                && selected.IsActive() && selected.IsInteractable()
                && selected.transform.IsChildOf(activePanel != null ? activePanel : safeRoot);
            menuSelectionFrame.gameObject.SetActive(visible);
            menuSelectionPromptRoot.gameObject.SetActive(visible);
            if (!visible) return;
            ((RectTransform)selected.transform).GetWorldCorners(menuSelectionCorners);
            Vector2 minimum = safeRoot.InverseTransformPoint(menuSelectionCorners[0]);
            Vector2 maximum = minimum;
            for (int i = 1; i < menuSelectionCorners.Length; i++)
            {
                Vector2 local = safeRoot.InverseTransformPoint(menuSelectionCorners[i]);
                minimum = Vector2.Min(minimum, local);
                maximum = Vector2.Max(maximum, local);
            }
            // Anchoring at safeRoot's pivot makes anchoredPosition share the origin of
            // InverseTransformPoint's local space, so the box center can be used directly.
            menuSelectionFrame.anchorMin = menuSelectionFrame.anchorMax = safeRoot.pivot;
            menuSelectionFrame.anchoredPosition = (minimum + maximum) * .5f;
            // The 12 units of padding add 6 on each side; a 200 by 60 control gets a 212 by 72
            // frame.
            menuSelectionFrame.sizeDelta = maximum - minimum + new Vector2(12f, 12f);
            // Moving the frame to the last sibling draws it above the panels it outlines.
            menuSelectionFrame.SetAsLastSibling();
            // When the internet room panel is showing, the prompt moves to the bottom left with a
            // 22-unit inset. Its width is then reduced by 576 instead of 44.
            bool chatBrowserPromptHasSideRoom = internetRoomRoot != null &&
                internetRoomRoot.gameObject.activeInHierarchy;
            // On a safeRoot 1600 units wide, this gives 1024 with the room panel, and 1556 capped
            // to 1100 without it. The Max below keeps the width at least 300.
            float promptWidth = Mathf.Min(1100f, safeRoot.rect.width -
                (chatBrowserPromptHasSideRoom ? 576f : 44f));
            SetAnchored(menuSelectionPromptRoot,
                new Vector2(chatBrowserPromptHasSideRoom ? 0f : .5f, 0f),
                new Vector2(chatBrowserPromptHasSideRoom ? 22f : 0f,
                    diagnosticsVisible ? 116f : 18f),
                new Vector2(Mathf.Max(300f, promptWidth), 46f),
                new Vector2(chatBrowserPromptHasSideRoom ? 0f : .5f, 0f));
            menuSelectionPromptRoot.SetAsLastSibling();
            // The prompt text depends on whether the selection is an InputField, on the active
            // input scheme and on whether the platform is mobile.
            menuSelectionPrompt.text = FormatSelectionPrompt(
                SelectedActionLabel(selected), selected is InputField,
                PcGamepadSupport.ActiveScheme, Application.isMobilePlatform);
        }
    }
}
