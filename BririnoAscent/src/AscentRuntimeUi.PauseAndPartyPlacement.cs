/*
 * Builds the pause modal and the quit confirmation dialog, then keeps their visibility, gamepad
 * navigation and selection in step with the shared PauseMenuOpen, settingsVisible and
 * quitConfirmationVisible flags. The same flags drive the party HUD panel:
 * RefreshPartyPausePresentation slides the pause menu away from the party row.
 * RefreshPartyEncounterAvoidance scales and drops the panel clear of HUD obstacles, then hands off
 * to RefreshCompactPartyCombatPlacement. That method chooses an upper or a lower slot by how much
 * of the player, enemies and attack telegraphs each would cover, with time limits that stop the
 * panel flickering. SetPartyCombatBackdrops sets the panel and row transparency from that result.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Creates the pause widgets once. Buttons are anchored to the bottom centre of a 460x466
        /// panel at y offsets 326, 260, 194, 126 and 50, stacking UI size, resume, settings, leave
        /// and quit from top to bottom. RefreshPausePresentation later moves the quit button and
        /// rewires navigation, so these positions are only starting values.
        /// </summary>
        void BuildPausePanel()
        {
            pauseBackdrop = CreatePanel("Pause Modal Backdrop", safeRoot, new Color(0f, 0f, 0f, .65f));
            Stretch(pauseBackdrop, 0f);
            pausePanel = CreatePanel("Paused", pauseBackdrop, new Color(.025f, .03f, .08f, .98f));
            SetAnchored(pausePanel, new Vector2(.5f, .5f), Vector2.zero, new Vector2(460, 466), new Vector2(.5f, .5f));
            UpdatePausePanelCompactScale();
            pauseTitleText = CreateText("Title", pausePanel, 28, TextAnchor.MiddleCenter, Color.white, true);
            pauseTitleText.text = "일시 정지";
            SetAnchored(pauseTitleText.rectTransform, new Vector2(.5f, 1), new Vector2(0, -25), new Vector2(320, 42), new Vector2(.5f, 1));
            resumeButton = CreateButton("Resume", pausePanel, new Color(.18f, .42f, .7f, .96f), out var resumeLabel);
            SetAnchored(resumeButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(0, 260), new Vector2(340, 54), new Vector2(.5f, 0));
            resumeLabel.text = "계속하기";
            // Resume reuses the same toggle as the pause input, so closing the menu from the
            // button follows one path.
            resumeButton.onClick.AddListener(TogglePauseMenu);
            uiScaleButton = CreateButton("UI Size", pausePanel, new Color(.14f, .3f, .36f, .96f), out uiScaleText);
            SetAnchored(uiScaleButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(0, 326), new Vector2(340, 44), new Vector2(.5f, 0));
            // uiScaleText stays in a field, and the label is filled right away so it is correct
            // before the first cycle.
            uiScaleButton.onClick.AddListener(UiScaleSettings.Cycle);
            RefreshUiScaleLabel();
            pauseSettingsButton = CreateButton("Pause Settings", pausePanel, new Color(.2f, .24f, .4f, .96f), out var pauseSettingsLabel);
            SetAnchored(pauseSettingsButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(0, 194), new Vector2(340, 48), new Vector2(.5f, 0));
            pauseSettingsLabel.text = "설정";
            pauseSettingsButton.onClick.AddListener(ToggleSettings);
            pauseLeaveButton = CreateButton("Pause Leave Expedition", pausePanel, new Color(.52f, .16f, .24f, .96f), out pauseLeaveText);
            SetAnchored(pauseLeaveButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(0, 126), new Vector2(340, 48), new Vector2(.5f, 0));
            pauseLeaveText.text = "원정 나가기";
            pauseLeaveButton.onClick.AddListener(RequestNetworkLeaveFromPause);
            pauseQuitButton = CreateButton("Quit Game", pausePanel, new Color(.58f, .2f, .24f, 1), out var quitText);
            SetAnchored(pauseQuitButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(0, 50), new Vector2(340, 54), new Vector2(.5f, 0));
            quitText.text = "게임 종료";
            pauseQuitButton.onClick.AddListener(RequestQuitGame);
            pauseControlsHintText = CreateText("Pause Controls", pausePanel, 14, TextAnchor.MiddleCenter, new Color(.7f, .8f, .9f), true);
            SetAnchored(pauseControlsHintText.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 10f), new Vector2(420f, 25f), new Vector2(.5f, 0f));
            pauseControlsHintText.resizeTextForBestFit = true;
            pauseControlsHintText.resizeTextMinSize = 11;
            pauseControlsHintText.resizeTextMaxSize = 14;
            pauseControlsHintText.text = PauseNavigationPrompt(false, Application.isMobilePlatform);
            // The quit backdrop is a sibling of the pause backdrop under safeRoot rather than a
            // child of it. It can therefore stay visible while RefreshPausePresentation hides the
            // pause modal during quit confirmation.
            quitBackdrop = CreatePanel("Quit Confirmation Backdrop", safeRoot, new Color(0f, 0f, 0f, .78f));
            Stretch(quitBackdrop, 0f);
            quitConfirmationPanel = CreatePanel("Quit Confirmation", quitBackdrop, new Color(.04f, .05f, .09f, 1f));
            SetAnchored(quitConfirmationPanel, new Vector2(.5f, .5f), Vector2.zero, new Vector2(580, 330), new Vector2(.5f, .5f));
            UpdateQuitConfirmationCompactScale();

            var title = CreateText("Quit Title", quitConfirmationPanel, 28, TextAnchor.MiddleCenter, Color.white, true);
            SetAnchored(title.rectTransform, new Vector2(.5f, 1), new Vector2(0, -25), new Vector2(520, 45), new Vector2(.5f, 1));
            title.text = "게임을 종료하시겠습니까?";
            quitBodyText = CreateText("Quit Detail", quitConfirmationPanel, 19, TextAnchor.MiddleCenter, new Color(.83f, .87f, .95f), true);
            SetAnchored(quitBodyText.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 15), new Vector2(520, 130), new Vector2(.5f, .5f));
            quitCancelButton = CreateButton("Cancel Quit", quitConfirmationPanel, new Color(.18f, .42f, .7f, 1f), out var cancelText);
            SetAnchored(quitCancelButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(-133, 30), new Vector2(240, 55), new Vector2(.5f, 0));
            cancelText.text = "취소";
            quitCancelButton.onClick.AddListener(CancelQuitGame);
            quitConfirmButton = CreateButton("Confirm Quit", quitConfirmationPanel, new Color(.58f, .2f, .24f, 1f), out var confirmText);
            SetAnchored(quitConfirmButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(133, 30), new Vector2(240, 55), new Vector2(.5f, 0));
            confirmText.text = "게임 종료";
            quitConfirmButton.onClick.AddListener(ConfirmQuitGame);
            // Every direction from either dialog button leads to the other one, so gamepad focus
            // cannot leave the two-button dialog.
            SetExplicitNavigation(quitCancelButton, quitConfirmButton, quitConfirmButton, quitConfirmButton, quitConfirmButton);
            SetExplicitNavigation(quitConfirmButton, quitCancelButton, quitCancelButton, quitCancelButton, quitCancelButton);
            // Each focusable button gets a disabled outline collected in pauseFocusOutlines,
            // including the two quit dialog buttons.
            foreach (var button in new[] { uiScaleButton, resumeButton, pauseSettingsButton, pauseLeaveButton, pauseQuitButton, quitCancelButton, quitConfirmButton })
            {
                var outline = button.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(.64f, .9f, 1f, 1f);
                outline.effectDistance = new Vector2(3, -3);
                outline.enabled = false;
                pauseFocusOutlines.Add(outline);
            }
        }

        void RefreshPausePresentation()
        {
            UpdateNetworkPauseMenu();
            // The pause modal is hidden whenever settings or the quit dialog take over, even
            // though the pause menu is still logically open.
            bool showModal = PauseMenuOpen && !settingsVisible && !quitConfirmationVisible;
            // This must be read before SetActive below; afterwards the backdrop would already be
            // active and the value would always be false.
            bool backdropJustOpened = showModal && !pauseBackdrop.gameObject.activeSelf;
            pauseBackdrop.gameObject.SetActive(showModal);
            pausePanel.gameObject.SetActive(showModal);
            if (showModal)
            {
                // Moving the backdrop to the last sibling draws the modal above the other safeRoot
                // children.
                pauseBackdrop.SetAsLastSibling();
                bool networkLeaveAvailable = pauseLeaveButton.gameObject.activeSelf && pauseLeaveButton.interactable;
                // This builds a vertical ring: UI size, resume, settings, leave and quit, with
                // quit wrapping back to UI size. When leave is unusable, settings and quit link
                // directly so focus never lands on a hidden or disabled button.
                SetExplicitNavigation(uiScaleButton, pauseQuitButton, resumeButton, null, null);
                SetExplicitNavigation(resumeButton, uiScaleButton, pauseSettingsButton, null, null);
                SetExplicitNavigation(pauseSettingsButton, resumeButton, networkLeaveAvailable ? pauseLeaveButton : pauseQuitButton, null, null);
                SetExplicitNavigation(pauseLeaveButton, pauseSettingsButton, pauseQuitButton, null, null);
                SetExplicitNavigation(pauseQuitButton, networkLeaveAvailable ? pauseLeaveButton : pauseSettingsButton, uiScaleButton, null, null);
                ConfigurePartyPauseNavigation();
                // Without the leave button, quit is raised from y 50 to 112 so the gap it would
                // leave is reduced.
                SetAnchored(pauseQuitButton.GetComponent<RectTransform>(), new Vector2(.5f, 0), new Vector2(0, networkLeaveAvailable ? 50 : 112), new Vector2(340, 54), new Vector2(.5f, 0));
                var selected = EventSystem.current?.currentSelectedGameObject;
                // Focus may rest on an active, interactable control inside the party panel while
                // paused, because the party row is part of the paused layout.
                bool partySelectionActive = selected != null
                    && partyPanel.gameObject.activeInHierarchy
                    && selected.transform.IsChildOf(partyPanel)
                    && selected.GetComponent<Selectable>() is Selectable selectable
                    && selectable.IsActive()
                    && selectable.IsInteractable();
                // Selection resets to resume in four cases: the modal just opened, nothing is
                // selected, the selection lies outside both the pause panel and a usable party
                // control, or the leave button is selected after becoming unusable.
                if (backdropJustOpened || selected == null || (!selected.transform.IsChildOf(pausePanel) && !partySelectionActive)
                    || (selected == pauseLeaveButton.gameObject && !networkLeaveAvailable))
                    EventSystem.current?.SetSelectedGameObject(resumeButton.gameObject);
            }
            // This runs whether or not the modal is shown, so combat input stays blocked under
            // settings, the quit dialog or a pending quit request.
            PcGamepadSupport.SetUiCombatBlocked(PauseMenuOpen || settingsVisible || quitConfirmationVisible || quitRequested);
        }

        void RefreshPartyPausePresentation()
        {
            // Returns early until the panels exist.
            if (partyPanel == null || pauseBackdrop == null || pausePanel == null) return;
            RefreshPartyEncounterAvoidance();
            // The party row is arranged beside the menu only while the pause modal itself is on
            // screen and no display-change confirmation is pending.
            bool menuInPartyRow = PauseMenuOpen
                && pauseBackdrop.gameObject.activeInHierarchy
                && partyPanel.gameObject.activeInHierarchy
                && !settingsVisible && !quitConfirmationVisible && !DesktopGraphicsSettings.DisplayConfirmationPending;
            if (!menuInPartyRow)
            {
                // Outside that layout the party panel goes back to its base sibling index, and the
                // menu is recentred.
                if (partyPanel.GetSiblingIndex() != partyPanelBaseSiblingIndex)
                    partyPanel.SetSiblingIndex(partyPanelBaseSiblingIndex);
                pausePanel.anchoredPosition = Vector2.zero;
                return;
            }
            // The menu is recentred before measuring, so its bounds reflect the centred position
            // and not the previous frame's shift.
            pausePanel.anchoredPosition = Vector2.zero;
            var party = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            var menu = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, pausePanel);
            const float dividerClearance = 20f;
            float minimumSafeX = safeRoot.rect.xMin + 16f;
            // The menu shifts left by whichever is smaller: enough to clear the party panel by 20
            // units, or the room before 16 units from the safe area's left edge. For example, with
            // menu.max.x 230 and party.min.x 200, overlapShift is 50. With menu.min.x -230 and a
            // safe xMin of -480, safeAreaShift is 234, so the menu moves 50 left. When room runs
            // out first, some overlap remains.
            float overlapShift = Mathf.Max(0f, menu.max.x + dividerClearance - party.min.x);
            float safeAreaShift = Mathf.Max(0f, menu.min.x - minimumSafeX);
            pausePanel.anchoredPosition = Vector2.left * Mathf.Min(overlapShift, safeAreaShift);
            // The party panel is drawn last so it stays above the pause backdrop and can be used
            // while paused.
            partyPanel.SetAsLastSibling();
            ConfigurePartyPauseNavigation();
        }

        void RefreshPartyEncounterAvoidance()
        {
            // Scale grows as the screen narrows: 1 at 1440 pixels or wider, 1.4 at 960 or
            // narrower. At 1200 pixels the factor is 240/480 = 0.5, giving a scale of 1.2.
            float scale = Mathf.Lerp(1f, 1.4f, Mathf.Clamp01((1440f - Screen.width) / 480f));
            partyPanel.localScale = Vector3.one * scale;
            bool returningThirdPortrait = PartyHudVisibleMembers >= 3 && !PauseMenuOpen && !settingsVisible && !Application.isMobilePlatform;
            // On desktop, with a third portrait shown and no menu open, the left margin shrinks
            // from 22 to 10 between 1280 and 960 pixels. At 1120 pixels it is 16.
            float leftMargin = returningThirdPortrait ? Mathf.Lerp(22f, 10f, Mathf.Clamp01((1280f - Screen.width) / 320f)) : 22f;
            // The panel is reset to this base position on every call, so the drops below are
            // worked out again each time rather than adding up.
            partyPanel.anchoredPosition = new Vector2(-leftMargin, -136);
            // With the panel hidden, or no world UI to test against, every combat placement state
            // is cleared.
            if (!partyPanel.gameObject.activeInHierarchy || recoveryWorldUi == null)
            {
                partyHudLoweredForCombat = false;
                partyHudWarningUnderPanel = false;
                SetPartyCombatBackdrops(false);
                return;
            }
            // Up to three drops are tried, because after one move the panel may overlap a
            // different obstacle.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var panel = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
                if (!recoveryWorldUi.TryOverlappingPartyHudObstacle(partyPanel, out var obstacle)) break;

                // A HUD readout wider than its panel must avoid the panel's real bounds, not its anchor point.
                float requiredDrop = panel.max.y + 8f - obstacle.yMin + 12f;
                // The panel may drop only while its bottom stays 12 units above the safe area. For
                // example, with panel top 300 and obstacle yMin 290, the required drop is 300 + 8
                // - 290 + 12 = 30; if that exceeds the room available, the overlap is left as is.
                float availableDrop = panel.min.y - safeRoot.rect.yMin - 12f;
                if (requiredDrop > availableDrop) break;
                partyPanel.anchoredPosition += Vector2.down * requiredDrop;
            }
            // Combat placement starts from the position reached here.
            RefreshCompactPartyCombatPlacement();
        }

        void RefreshCompactPartyCombatPlacement()
        {
            // Slot switching applies only on desktop at 1280 pixels or narrower, with no menu
            // open, a hero present, and a running, unpaused network session.
            bool notDisplayingCombatPlacement = Application.isMobilePlatform || Screen.width > 1280 || PauseMenuOpen || settingsVisible
                || game?.Player == null || networkSession == null || !networkSession.IsRunning || game.IsPaused;
            if (notDisplayingCombatPlacement)
            {
                partyHudLoweredForCombat = false;
                partyHudWarningUnderPanel = false;
                SetPartyCombatBackdrops(false);
                // The reason is picked in the same order as the condition above, so it names the
                // first cause that matched; "paused" is what remains.
                partyHudPlacementReason = Application.isMobilePlatform ? "mobile" : Screen.width > 1280 ? "wide" : PauseMenuOpen ? "menu" : settingsVisible ? "settings" : game?.Player == null ? "hero-missing" : networkSession == null ? "session-missing" : !networkSession.IsRunning ? "session-not-running" : "paused";
                return;
            }

            // The current position is the upper slot; every branch below restores it before
            // returning or deciding.
            var placement = partyPanel.anchoredPosition;
            // Measure both destinations in the anchored UI's own screen geometry.
            var upperScreen = PartyScreenRect();
            partyHudUpperScreenRect = upperScreen;
            const float collisionClearanceUnits = 24f;
            // The gap is the distance from the panel bottom down to 24 units above the safe
            // bottom. The lower slot moves down by exactly this gap, so its bottom lands 24 units
            // above the safe area's bottom edge.
            float gap = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel).min.y
                - (safeRoot.rect.yMin + collisionClearanceUnits);
            // With less than 24 units of room, a lower slot is not worth using, and only the
            // warning backdrop is evaluated.
            if (gap < collisionClearanceUnits)
            {
                partyHudLoweredForCombat = false;
                partyHudWarningUnderPanel = HighPriorityWarningUnderParty(Camera.main, upperScreen);
                SetPartyCombatBackdrops(partyHudWarningUnderPanel, true);
                partyHudPlacementReason = "no-lower-room";
                return;
            }
            // The panel is moved here only for a moment, to measure the lower slot in both UI and
            // screen space, and is put back before any decision.
            var lowerAnchor = placement + Vector2.down * gap;
            partyPanel.anchoredPosition = lowerAnchor;
            var lower = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyPanel);
            const float horizontalCollisionClearance = 12f;
            // The lower slot is usable only if it stays 12 units inside the safe area vertically
            // and overlaps no HUD obstacle, urgent encounter guidance or edge guidance.
            bool lowerPositionClear = lower.min.y >= safeRoot.rect.yMin + horizontalCollisionClearance
                && lower.max.y <= safeRoot.rect.yMax - horizontalCollisionClearance
                && !recoveryWorldUi.TryOverlappingPartyHudObstacle(partyPanel, out _)
                && !recoveryWorldUi.OverlapsUrgentEncounterGuidance(Rect.MinMaxRect(
                    lower.min.x, lower.min.y, lower.max.x, lower.max.y))
                && !recoveryWorldUi.OverlapsEdgeGuidance(Rect.MinMaxRect(
                    lower.min.x, lower.min.y, lower.max.x, lower.max.y), partyPanel);
            var lowerScreen = PartyScreenRect();
            partyHudLowerScreenRect = lowerScreen;
            partyPanel.anchoredPosition = placement;
            if (!lowerPositionClear)
            {
                // A blocked lower slot forces the upper slot and counts the move as an emergency
                // switch.
                SetCombatPartyPlacement(false, true);
                partyHudWarningUnderPanel = HighPriorityWarningUnderParty(Camera.main, upperScreen);
                SetPartyCombatBackdrops(partyHudWarningUnderPanel, true);
                partyHudPlacementReason = "lower-ui-obstacle";
                return;
            }
            partyHudPlacementReason = "evaluated";

            var camera = Camera.main;
            bool upperHidesPlayer = false;
            bool lowerHidesPlayer = false;
            if (camera != null && TryPartyScreenBody(camera, game.Player.transform, 1.8f, out var playerBody))
            {
                upperHidesPlayer = upperScreen.Overlaps(playerBody);
                lowerHidesPlayer = lowerScreen.Overlaps(playerBody);
                // An immediate switch happens only when exactly one slot hides the player's
                // 1.8-unit body and that slot is the current one; the panel then moves to the
                // other slot.
                if (upperHidesPlayer != lowerHidesPlayer && (partyHudLoweredForCombat ? lowerHidesPlayer : upperHidesPlayer))
                    SetCombatPartyPlacement(!lowerHidesPlayer, true);
            }
            // Occlusion scoring is throttled to once every 0.1 seconds of unscaled time.
            if (Time.unscaledTime >= partyHudNextPlacementCheck)
            {
                partyHudNextPlacementCheck = Time.unscaledTime + 0.1f;
                partyHudUpperOcclusion = PartyWorldOcclusionScore(camera, upperScreen, out int upperHighPriorityCovered);
                partyHudLowerOcclusion = PartyWorldOcclusionScore(camera, lowerScreen, out int lowerHighPriorityCovered);
                // A slot counts as clearly better if it covers at least two fewer high-priority
                // telegraphs and does not hide the player. For example, upper covering 3 and lower
                // covering 1 favours lower. Such a switch is allowed 0.15 seconds after the last
                // one.
                bool lowerReducesHighPriorityOcclusion = upperHighPriorityCovered >= lowerHighPriorityCovered + 2 && !lowerHidesPlayer;
                bool upperReducesHighPriorityOcclusion = lowerHighPriorityCovered >= upperHighPriorityCovered + 2 && !upperHidesPlayer;
                if (Time.unscaledTime - partyHudLastPlacementSwitch >= 0.15f &&
                    (partyHudLoweredForCombat ? upperReducesHighPriorityOcclusion : lowerReducesHighPriorityOcclusion))
                    SetCombatPartyPlacement(lowerReducesHighPriorityOcclusion, true);
                else if (Time.unscaledTime - partyHudLastPlacementSwitch >= 1.2f)
                {
                    const float occlusionSwitchThreshold = 0.35f;
                    bool lowerAvoidsCounting = partyHudLowerOcclusion + occlusionSwitchThreshold < partyHudUpperOcclusion;
                    bool upperAvoidsAnchored = partyHudUpperOcclusion + occlusionSwitchThreshold < partyHudLowerOcclusion
                        || (partyHudUpperOcclusion < .05f && partyHudLowerOcclusion < .05f);
                    // From the lower slot the panel returns up only if upper is clearly better or
                    // both scores are nearly zero. From the upper slot it drops only if lower is
                    // clearly better.
                    bool lowerIsBetter = partyHudLoweredForCombat ? !upperAvoidsAnchored : lowerAvoidsCounting;
                    SetCombatPartyPlacement(lowerIsBetter, false);
                }
            }
            // The lower anchor is applied only after the decision, so the upper slot needs no
            // extra step.
            if (partyHudLoweredForCombat) partyPanel.anchoredPosition = lowerAnchor;
            partyHudWarningUnderPanel = false;
            // Softening applies only with at least two visible members and active telegraphs, and
            // is judged for the slot actually in use.
            if (PartyHudVisibleMembers >= 2 && EnemyAttackTelegraph.ActiveCount > 0)
            {
                EnemyAttackTelegraph.ScreenOcclusionScore(camera, upperScreen, out int upperCovered);
                EnemyAttackTelegraph.ScreenOcclusionScore(camera, lowerScreen, out int lowerCovered);
                partyHudWarningUnderPanel = (partyHudLoweredForCombat ? lowerCovered : upperCovered) > 0;
            }
            SetPartyCombatBackdrops(PartyHudVisibleMembers >= 2 && partyHudWarningUnderPanel, true);
        }

        /// <summary>
        /// Returns true when at least two members are visible and any active attack telegraph is
        /// counted under the given screen rect.
        /// </summary>
        bool HighPriorityWarningUnderParty(Camera camera, Rect party)
        {
            if (PartyHudVisibleMembers < 2 || EnemyAttackTelegraph.ActiveCount == 0) return false;
            EnemyAttackTelegraph.ScreenOcclusionScore(camera, party, out int covered);
            return covered > 0;
        }

        void SetPartyCombatBackdrops(bool warningSoftened, bool combat = false)
        {
            // In combat, an enemy body at least 25% covered by the panel keeps a reveal window
            // open for 0.35 seconds. Outside combat the window is cleared.
            if (combat && PartyHudVisibleMembers >= 2 && PartyEnemyBodyCoverage(Camera.main, PartyScreenRect()) >= .25f)
                partyHudEnemyRevealUntil = Time.unscaledTime + .35f;
            else if (!combat) partyHudEnemyRevealUntil = 0f;
            bool enemyReveal = combat && PartyHudVisibleMembers >= 2 && Time.unscaledTime < partyHudEnemyRevealUntil;
            // The development flag forces fully opaque backdrops, overriding both softening and
            // reveal.
            if (developmentForceOpaquePartyBackdrops)
            {
                warningSoftened = false;
                enemyReveal = false;
            }
            var panel = partyPanel.GetComponent<Image>();
            var panelColor = panel.color;
            // Panel alpha is .24 over a warning, .48 while revealing an enemy, and .86 otherwise.
            panelColor.a = warningSoftened ? .24f : enemyReveal ? .48f : .86f;
            panel.color = panelColor;
            for (int i = 0; i < partyHudRows.Length; i++)
            {
                var item = partyHudRows[i];
                var image = item.Root.GetComponent<Image>();
                var color = image.color;
                // Rows follow the same order of precedence. Rows past the visible member count get
                // .75, the first visible row .96, and the other visible rows .94.
                color.a = warningSoftened
                    ? .34f
                    : enemyReveal
                    ? .58f
                    : i >= PartyHudVisibleMembers
                    ? .75f
                    : i == 0 ? .96f : .94f;
                image.color = color;
            }
        }

        /// <summary>
        /// Records a slot change. Repeats of the current slot are ignored, so the counters and
        /// timestamp reflect only real changes.
        /// </summary>
        void SetCombatPartyPlacement(bool lowered, bool emergency)
        {
            if (partyHudLoweredForCombat == lowered) return;
            // The shortest interval between switches is only measured once an earlier switch
            // exists to measure from.
            if (partyHudCombatSwitches > 0)
                partyHudMinimumSwitchInterval = Mathf.Min(partyHudMinimumSwitchInterval,
                    Time.unscaledTime - partyHudLastPlacementSwitch);
            partyHudCombatSwitches++;
            if (emergency) partyHudEmergencySwitches++;
            partyHudLoweredForCombat = lowered;
            partyHudLastPlacementSwitch = Time.unscaledTime;
        }

        /// <summary>
        /// Corner 0 is bottom-left and corner 2 is top-right; the null camera converts the corners
        /// as for a screen-space overlay canvas. partyHudScreenCorners must hold four elements.
        /// </summary>
        Rect PartyScreenRect()
        {
            partyPanel.GetWorldCorners(partyHudScreenCorners);
            var lowerLeft = RectTransformUtility.WorldToScreenPoint(null, partyHudScreenCorners[0]);
            var upperRight = RectTransformUtility.WorldToScreenPoint(null, partyHudScreenCorners[2]);
            return Rect.MinMaxRect(lowerLeft.x, lowerLeft.y, upperRight.x, upperRight.y);
        }

        /// <summary>
        /// Builds a screen box between the projected feet and head, padded 12 pixels sideways and 8
        /// vertically. It fails if the camera or actor is null, or if either point is behind the
        /// camera.
        /// </summary>
        static bool TryPartyScreenBody(Camera camera, Transform actor, float height, out Rect body)
        {
            body = default;
            if (camera == null || actor == null) return false;
            var feet = camera.WorldToScreenPoint(actor.position);
            var head = camera.WorldToScreenPoint(actor.position + Vector3.up * height);
            if (feet.z <= 0f || head.z <= 0f) return false;
            body = Rect.MinMaxRect(Mathf.Min(feet.x, head.x) - 12f, Mathf.Min(feet.y, head.y) - 8f,
                Mathf.Max(feet.x, head.x) + 12f, Mathf.Max(feet.y, head.y) + 8f);
            return true;
        }

        /// <summary>
        /// Returns the fraction of the body box covered by the panel, from 0 to 1; the divisor is
        /// at least 1 so an empty box cannot divide by zero. For example, a 24x100 body with a
        /// 24x50 overlap gives 0.5.
        /// </summary>
        static float PartyBodyCoverage(Rect panel, Rect body)
        {
            float overlapWidth = Mathf.Max(0f, Mathf.Min(panel.xMax, body.xMax) - Mathf.Max(panel.xMin, body.xMin));
            float overlapHeight = Mathf.Max(0f, Mathf.Min(panel.yMax, body.yMax) - Mathf.Max(panel.yMin, body.yMin));
            return (overlapWidth * overlapHeight) / Mathf.Max(1f, body.width * body.height);
        }

        /// <summary>
        /// Reports the worst single live enemy rather than a sum, with bosses treated as 3 units
        /// tall.
        /// </summary>
        float PartyEnemyBodyCoverage(Camera camera, Rect panel)
        {
            if (camera == null || game == null) return 0f;
            float coverage = 0f;
            foreach (var enemy in game.Enemies)
            {
                if (enemy == null || enemy.IsDying || !TryPartyScreenBody(camera, enemy.transform, enemy.IsBoss ? 3f : 1.8f, out var body)) continue;
                coverage = Mathf.Max(coverage, PartyBodyCoverage(panel, body));
            }
            return coverage;
        }

        /// <summary>
        /// Convenience overload that discards the high-priority telegraph count.
        /// </summary>
        float PartyWorldOcclusionScore(Camera camera, Rect panel)
        {
            return PartyWorldOcclusionScore(camera, panel, out _);
        }

        /// <summary>
        /// Adds weighted body coverage for the player (weight 10), bosses (3), enemies telegraphing
        /// an attack (2) and other live enemies (1), then adds the telegraph score. Returns 0, with
        /// a zero count, when there is no camera or player.
        /// </summary>
        float PartyWorldOcclusionScore(Camera camera, Rect panel, out int highPriorityCovered)
        {
            highPriorityCovered = 0;
            if (camera == null || game?.Player == null) return 0f;
            float score = PartyBodyCoverageWeight(camera, panel, game.Player.transform, 1.8f, 10f);
            foreach (var enemy in game.Enemies)
            {
                if (enemy == null || enemy.IsDying) continue;
                score += PartyBodyCoverageWeight(camera, panel, enemy.transform,
                    enemy.IsBoss ? 3f : 1.8f, enemy.IsBoss ? 3f : enemy.IsTelegraphingAttack ? 2f : 1f);
            }
            float warningCoverage = EnemyAttackTelegraph.ScreenOcclusionScore(camera, panel, out highPriorityCovered);
            return score + warningCoverage;
        }
    }
}
