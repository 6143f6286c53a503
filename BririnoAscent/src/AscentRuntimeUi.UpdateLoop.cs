/*
 * Runs the runtime HUD every frame and builds the hero introduction overlay. Update passes each
 * frame down a chain of modal layers (font notices, language picker, tester consent, display
 * confirmation, quit confirmation, pause menu, settings, rebinding, showcase), and the first layer
 * that takes the frame returns early so lower layers and combat never see the same press. When no
 * layer takes the frame, Update rebuilds the status, combat, touch-control and hero-selection
 * readouts from game state. LateUpdate runs after gameplay and repaints only what changed since
 * the last repaint. It compares live player values against cached readout fields, which
 * RefreshPlayerVitalReadout and RefreshPlayerAbilityReadout write whenever they display something,
 * so both loops share that cache.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Profiling;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Builds the overlay once under safeRoot and keeps its plate, accent and texts in fields
        /// so later intro code can reposition and recolor them. It must run before anything reads
        /// those fields.
        /// </summary>
        void BuildHeroIntroOverlay()
        {
            heroIntroPanel = CreateRect("Hero Introduction", safeRoot);
            Stretch(heroIntroPanel, 0f);
            // The CanvasGroup turns off raycasts and interactivity for the whole overlay, so it
            // never takes clicks or focus meant for controls underneath it.
            heroIntroCanvas = heroIntroPanel.gameObject.AddComponent<CanvasGroup>();
            heroIntroCanvas.blocksRaycasts = false;
            heroIntroCanvas.interactable = false;

            var topLetterbox = CreatePanel("Top Letterbox", heroIntroPanel,
                new Color(0.008f, 0.010f, 0.025f, 0.94f));
            // Each letterbox bar is 1920 by 82 and is pivoted on the edge it is anchored to, so
            // the top bar hangs down from the top of the screen and the bottom bar rises from the
            // bottom.
            SetAnchored(topLetterbox, new Vector2(.5f, 1), Vector2.zero,
                new Vector2(1920f, 82f), new Vector2(.5f, 1));
            topLetterbox.GetComponent<Image>().raycastTarget = false;

            var bottomLetterbox = CreatePanel("Bottom Letterbox", heroIntroPanel,
                new Color(0.008f, 0.010f, 0.025f, 0.94f));
            SetAnchored(bottomLetterbox, new Vector2(.5f, 0), Vector2.zero,
                new Vector2(1920f, 82f), new Vector2(.5f, 0));
            bottomLetterbox.GetComponent<Image>().raycastTarget = false;

            var identityRoot = CreatePanel("Hero Identity Plate", heroIntroPanel,
                new Color(0.004f, 0.008f, 0.024f, 0.985f));
            // Only the plate's Image is stored for recoloring; the plate's size and position are
            // left to UpdateHeroIntroIdentityLayout below.
            heroIntroIdentityRoot = identityRoot;
            heroIntroIdentityPlate = identityRoot.GetComponent<Image>();
            heroIntroIdentityPlate.raycastTarget = false;

            var accent = CreatePanel("Role Accent", identityRoot, Color.cyan);
            // The accent is an 8 by 96 strip on the plate's left edge, inset 9 units and
            // vertically centered.
            SetAnchored(accent, new Vector2(0f, .5f), new Vector2(9f, 0f),
                new Vector2(8f, 96f),
                new Vector2(0f, .5f));
            heroIntroIdentityAccent = accent.GetComponent<Image>();
            heroIntroIdentityAccent.raycastTarget = false;

            var topRule = CreatePanel(
                "Identity Top Rule", identityRoot,
                new Color(0.5f, 0.72f, 1f, .50f));
            // The rule stretches across the plate's top edge, inset 18 units on each side and 2
            // units tall, because offsetMin.y of -2 sits below the top anchor.
            topRule.anchorMin = new Vector2(0f, 1f);
            topRule.anchorMax = Vector2.one;
            topRule.pivot = new Vector2(.5f, 1f);
            topRule.offsetMin = new Vector2(18f, -2f);
            topRule.offsetMax = new Vector2(-18f, 0f);
            topRule.GetComponent<Image>().raycastTarget = false;

            heroIntroTitleText = CreateText("Hero Name", identityRoot, 38,
                TextAnchor.MiddleCenter, Color.white, true);
            SetAnchored(heroIntroTitleText.rectTransform, new Vector2(.5f, .5f),
                new Vector2(0f, 22f),
                new Vector2(980f, 52f), new Vector2(.5f, .5f));
            heroIntroSkillText = CreateText("Hero Skill", identityRoot,
                21,
                TextAnchor.MiddleCenter,
                new Color(.76f, .82f, .96f), true);
            SetAnchored(heroIntroSkillText.rectTransform, new Vector2(.5f, .5f),
                new Vector2(0f, -27f),
                new Vector2(980f, 38f), new Vector2(.5f, .5f));
            // The outlines are offset down and to the right for legibility. useGraphicAlpha makes
            // each outline fade along with its text's alpha.
            var innerOutline = heroIntroTitleText.gameObject.AddComponent<Outline>();
            innerOutline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            innerOutline.effectDistance = new Vector2(2f, -2f);
            innerOutline.useGraphicAlpha = true;
            var secondaryOutline = heroIntroSkillText.gameObject.AddComponent<Outline>();
            secondaryOutline.effectColor = new Color(0f, 0f, 0f, 0.88f);
            secondaryOutline.effectDistance = new Vector2(1.5f, -1.5f);
            secondaryOutline.useGraphicAlpha = true;
            // The layout is applied before probing, so the aspect probe sees the final rects.
            UpdateHeroIntroIdentityLayout();
            ProbeHeroIntroIdentityAspects();
            // The flag is true only when every alpha clears its threshold. With the colors set
            // above, the plate's 0.985 clears 0.98, and the outlines' 0.92 and 0.88 clear 0.90 and
            // 0.85.
            HeroIntroIdentityContrastReady =
                heroIntroIdentityPlate.color.a >= 0.98f
                && heroIntroTitleText.color.a >= 0.99f
                && heroIntroSkillText.color.a >= 0.99f
                && innerOutline.effectColor.a >= 0.90f
                && secondaryOutline.effectColor.a >= 0.85f;
        }

        /// <summary>
        /// Compares health, max health and revive protection against the values
        /// RefreshPlayerVitalReadout last cached. The development flag forces false, which turns
        /// off LateUpdate's living-vitals repaint and leaves only Update's unconditional refresh.
        /// </summary>
        bool LivingVitalReadoutChanged(PlayerHero player)
        {
            if (DevelopmentLivingVitalLateControl) return false;
            return vitalReadoutHealth != player.Health
                || vitalReadoutMaxHealth != player.MaxHealth
                || vitalReadoutWasProtected != player.IsReviveProtected;
        }

        /// <summary>
        /// A change in the dash-queued flag always counts. A dash cooldown change counts only while
        /// not dashing, and a skill cooldown change counts at any time, but in both cases only when
        /// the formatted CombatHudText.Cooldown text differs. A tick that changes the number but
        /// not the shown text therefore does not trigger a repaint.
        /// </summary>
        bool AbilityCooldownCopyChanged(PlayerHero player)
        {
            if (DevelopmentAbilityCooldownLateControl) return false;
            return abilityReadoutDashBuffered != player.IsDashQueued
                || (!player.IsDashing
                    && abilityReadoutDashRemaining != player.DashCooldownRemaining
                    && CombatHudText.Cooldown(abilityReadoutDashRemaining)
                        != CombatHudText.Cooldown(player.DashCooldownRemaining))
                || (abilityReadoutSkillRemaining != player.SkillCooldownRemaining
                    && CombatHudText.Cooldown(abilityReadoutSkillRemaining)
                        != CombatHudText.Cooldown(player.SkillCooldownRemaining));
        }

        /// <summary>
        /// Writes the ability line, then caches the dodge bonus, dash-queued flag and both
        /// cooldowns that AbilityCooldownCopyChanged and LateUpdate compare against.
        /// abilityReadoutWasDashing is not cached here; LateUpdate sets it after calling this
        /// method.
        /// </summary>
        void RefreshPlayerAbilityReadout(PlayerHero player)
        {
            abilityText.text = CombatHudText.Abilities(
                player.Role.KoreanSkillName, player.DashCooldownRemaining,
                player.SkillCooldownRemaining, player.IsDowned,
                player.IsReviveProtected, player.ReviveProtectionRemaining,
                player.IsPartyShielded, player.PartyShieldRemaining,
                player.IsPerfectDodgeBonusReady, player.Role.Id,
                player.IsDashing, player.IsDashQueued);
            abilityReadoutHadDodgeBonus = player.IsPerfectDodgeBonusReady;
            abilityReadoutDashBuffered = player.IsDashQueued;
            abilityReadoutDashRemaining = player.DashCooldownRemaining;
            abilityReadoutSkillRemaining = player.SkillCooldownRemaining;
        }

        void RefreshPlayerVitalReadout(PlayerHero player)
        {
            healthText.text = CombatHudText.Health(
                player.Health, player.MaxHealth, player.IsDowned,
                player.DownedReviveProgress, player.HasDownedTimer,
                player.DownedTimeRemaining);
            // A downed player's bar shows revive progress. Otherwise the bar shows health over
            // max, clamped to 0..1, and a max of zero or less yields 0 instead of dividing.
            float stateValue = player.IsDowned
                ? player.DownedReviveProgress
                : player.MaxHealth <= 0f ? 0f
                : Mathf.Clamp01(player.Health / player.MaxHealth);
            healthFill.fillAmount = stateValue;
            // Revive protection takes priority and tints the accent 62% toward white. Otherwise a
            // value above 0.35 keeps the accent and anything lower turns red: 50/100 gives 0.5 and
            // keeps the accent, while 30/100 gives 0.3 and turns red.
            healthFill.color = player.IsReviveProtected
                ? Color.Lerp(player.Role.AccentColor, Color.white, .62f)
                : stateValue > .35f ? player.Role.AccentColor
                    : new Color(1, .24f, .34f);
            // rescueVitalReadoutWasDowned lets LateUpdate run one more repaint on the frame the
            // player is revived.
            rescueVitalReadoutWasDowned = player.IsDowned;
            vitalReadoutHealth = player.Health;
            vitalReadoutMaxHealth = player.MaxHealth;
            vitalReadoutWasProtected = player.IsReviveProtected;
        }

        void LateUpdate()
        {
            UpdateLanguagePicker();
            UpdateFontNoticesLayout();
            // The marker covers only the rest of the method; the language picker and font-notice
            // updates above it are not measured.
            using var profile = UiLateUpdateMarker.Auto();
            // Update returns early while the pause menu is open, so it never reaches its own
            // UpdatePartyPanel call then. This branch keeps the party panel live during a
            // networked pause.
            if (game != null
                && partyPanel != null
                && PauseMenuOpen
                && !settingsVisible
                && HasActiveNetworkSession())
                UpdatePartyPanel();
            RefreshPartyPausePresentation();
            // The downed block runs while the player is downed and also on the first frame after
            // revival, because the cached flag is still true then. On that frame layoutChanged is
            // true, and the refresh clears the cached flag, so the block skips from the next frame
            // on.
            if (game?.Player != null
                && healthText != null
                && healthText.gameObject.activeInHierarchy
                && !game.ChoosingHero
                && !game.ChoosingRoute
                && !game.IsHeroIntroPlaying
                && !game.IsRoomTransitioning
                && !game.IsRunOver
                && !game.IsRunComplete
                && (game.Player.IsDowned || rescueVitalReadoutWasDowned))
            {
                // The transition is read before RefreshPlayerVitalReadout overwrites
                // rescueVitalReadoutWasDowned.
                bool layoutChanged = rescueVitalReadoutWasDowned
                    != game.Player.IsDowned;
                RefreshPlayerVitalReadout(game.Player);
                RefreshPlayerAbilityReadout(game.Player);
                if (layoutChanged)
                    LayoutCombatStatus(partyBoonStrip.gameObject.activeSelf);
            }
            // For a living player, the vitals are repainted only when the cached values differ.
            if (game?.Player != null
                && healthText != null
                && healthText.gameObject.activeInHierarchy
                && !game.ChoosingHero
                && !game.ChoosingRoute
                && !game.IsHeroIntroPlaying
                && !game.IsRoomTransitioning
                && !game.IsRunOver
                && !game.IsRunComplete
                && !game.Player.IsDowned
                && LivingVitalReadoutChanged(game.Player))
                RefreshPlayerVitalReadout(game.Player);
            // The boss-presentation state is read once and reused by the three checks below.
            bool bossPresentationPlaying =
                game?.IsBossPresentationPlaying == true;
            if (game?.Player != null
                && combatEventText != null
                && combatEventText.gameObject.activeInHierarchy
                && !game.IsPaused
                && !PauseMenuOpen
                && !settingsVisible
                && !game.ChoosingHero
                && !game.ChoosingRoute
                && !game.IsHeroIntroPlaying
                && !game.IsRoomTransitioning
                && !bossPresentationPlaying
                && !game.IsRunOver
                && !game.IsRunComplete)
                RefreshLateCombatEvents(game.Player);
            // The popup update is skipped when bossRuneResultPopupFrame already equals the current
            // frame count.
            if (BossRuneResultBannerVisible
                && bossRuneResultPopupFrame != Time.frameCount)
                UpdateBossRuneResultPopup();
            // Negated, the inner test means that any of these triggers a repaint: dashing now,
            // dashing at the last repaint, a change in the dodge bonus, changed cooldown text, or
            // a Dodged outcome whose sequence is newer than lastSurvivalSequence.
            if (game?.Player != null
                && abilityText != null
                && abilityText.gameObject.activeInHierarchy
                && !game.IsPaused
                && !PauseMenuOpen
                && !settingsVisible
                && !game.ChoosingHero
                && !game.ChoosingRoute
                && !game.IsHeroIntroPlaying
                && !game.IsRoomTransitioning
                && !bossPresentationPlaying
                && !game.IsRunOver
                && !game.IsRunComplete
                && !game.Player.IsDowned
                && (!(!game.Player.IsDashing
                     && !abilityReadoutWasDashing
                     && abilityReadoutHadDodgeBonus
                        == game.Player.IsPerfectDodgeBonusReady
                     && !AbilityCooldownCopyChanged(game.Player))
                    || (game.Player.LastSurvivalOutcome
                            == NetworkSurvivalOutcome.Dodged
                        && game.Player.LastSurvivalSequence
                            > lastSurvivalSequence)))
            {
                // All change flags are taken before RefreshPlayerAbilityReadout overwrites the
                // cached values they compare against.
                bool dashChanged = abilityReadoutWasDashing
                    != game.Player.IsDashing;
                bool bonusChanged = abilityReadoutHadDodgeBonus
                    != game.Player.IsPerfectDodgeBonusReady;
                bool cooldownChanged = AbilityCooldownCopyChanged(game.Player);
                bool dodgeChanged = game.Player.LastSurvivalOutcome
                    == NetworkSurvivalOutcome.Dodged
                    && game.Player.LastSurvivalSequence > lastSurvivalSequence;
                // The development override drops the dodge event but leaves the other flags as
                // they are.
                if (DevelopmentDodgeEventLateControl) dodgeChanged = false;
                if (dodgeChanged)
                    UpdateCombatEvent(game.Player);
                RefreshPlayerAbilityReadout(game.Player);
                // abilityReadoutWasDashing is updated after the repaint, so one extra repaint
                // still happens on the frame a dash ends.
                abilityReadoutWasDashing = game.Player.IsDashing;
                if (bonusChanged)
                {
                    // A change in the dodge bonus also refreshes the expired survival copy and the
                    // perfect-dodge reward popup.
                    RefreshExpiredSurvivalCopy(game.Player);
                    UpdatePerfectDodgeRewardPopup(game.Player);
                }
                bool layoutBonusChanged = bonusChanged;
                if (DevelopmentDodgeBonusLayoutLateControl)
                    layoutBonusChanged = false;
                // The combat status is laid out again only when something that affects its size
                // changed; the development flag can remove the bonus change from that test.
                if (dashChanged || cooldownChanged || layoutBonusChanged
                    || dodgeChanged)
                    LayoutCombatStatus(partyBoonStrip.gameObject.activeSelf);
            }
            bool saintBindingPerformanceLock =
                networkSession?.IsRecoveryInputLocked == true;
            // Any blocking state hides the revive direction indicator and its button. The button
            // is touched only when reviveDirectionRoot exists.
            if (game == null
                || game.Player == null
                || game.IsPaused
                || PauseMenuOpen
                || settingsVisible
                || quitRequested
                || quitConfirmationVisible
                || DesktopGraphicsSettings.DisplayConfirmationPending
                || game.ChoosingHero
                || game.ChoosingRoute
                || game.IsHeroIntroPlaying
                || game.IsRoomTransitioning
                || bossPresentationPlaying
                || game.IsRunOver
                || game.IsRunComplete
                || game.IsSharedDecisionPending
                || game.Player.IsDowned
                || game.Player.ShowUpgradeChoices
                || saintBindingPerformanceLock)
            {
                if (reviveDirectionRoot != null)
                {
                    HideReviveDirectionIndicator();
                    if (reviveButton != null)
                        reviveButton.gameObject.SetActive(false);
                }
            }
            // The result backdrop is shown exactly when a run is over or complete, and hidden
            // whenever game is null.
            if (resultBackdrop != null)
                resultBackdrop.gameObject.SetActive(game != null
                    && (game.IsRunOver || game.IsRunComplete));
            LayoutControllerConnectionNotice();
            UpdateRecoveryTransitionOverlay();
            UpdateMenuSelectionMarker();
            UpdateControllerDiagnostics();
            // A pause focus outline lights only on the currently selected object, only while that
            // object is active, and only while no quit is requested.
            var current = EventSystem.current?.currentSelectedGameObject;
            foreach (var outline in pauseFocusOutlines)
                if (outline != null)
                    outline.enabled = !quitRequested
                        && outline.gameObject == current
                        && outline.gameObject.activeInHierarchy;
        }

        void Update()
        {
            using var profile = UiUpdateMarker.Auto();
            // Screen changes are checked here, again during display confirmation, and again on the
            // normal path, so the safe area follows a resolution change within the same frame.
            if (Screen.safeArea != lastSafeArea
                || lastScreenSize.x != Screen.width
                || lastScreenSize.y != Screen.height)
                ApplySafeArea();
            if (UpdateFontNoticesInput())
                return;
            if (languageOptionsVisible)
            {
                UpdateLanguagePicker();
                return;
            }
            if (UpdateTesterConsent())
                return;
            // The gamepad is polled once, and that result is used by every button check below.
            var activeGamepad = PcGamepadSupport.PollActiveGamepad();
            UpdateInternetControls();
            RefreshResultPartyState();
            if (settingsVisible)
                RefreshLocalReportMenu();
            DesktopGraphicsSettings.TickDisplayConfirmation();
            if (settingsVisible && DesktopGraphicsSettings.RefreshDisplayAvailability(false))
                RefreshGraphicsLabels();
            if (DesktopGraphicsSettings.DisplayConfirmationPending
                && (Screen.safeArea != lastSafeArea
                    || lastScreenSize.x != Screen.width
                    || lastScreenSize.y != Screen.height))
                ApplySafeArea();
            RefreshDisplayConfirmation();
            // While a display change awaits confirmation, Escape, East or Start reverts it, and
            // combat is suppressed so the same press does not reach gameplay. The method returns
            // whether or not a button was pressed, so nothing below runs.
            if (DesktopGraphicsSettings.DisplayConfirmationPending)
            {
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true
                    || activeGamepad?.buttonEast.wasPressedThisFrame == true
                    || activeGamepad?.startButton.wasPressedThisFrame == true)
                {
                    DesktopGraphicsSettings.RevertDisplayChange();
                    RefreshDisplayConfirmation();
                    PcGamepadSupport.SuppressCombatForCurrentFrame();
                }
                return;
            }
            UpdateControllerConnectionNotice();
            if (quitRequested)
                return;
            if (HandleTextEntryGamepad())
                return;
            if (quitConfirmationVisible)
            {
                quitBackdrop.SetAsLastSibling();
                // The confirm button stays disabled until quitConfirmReadyAt. That time is
                // compared with unscaled time, so the countdown still advances when timeScale is
                // zero.
                quitConfirmButton.interactable = Time.unscaledTime
                    >= quitConfirmReadyAt;
                var selectedQuit = EventSystem.current?.currentSelectedGameObject;
                // Focus is pulled back to Cancel whenever the selection leaves the quit backdrop
                // or is empty, so a gamepad cannot move focus onto controls behind the dialog.
                if (selectedQuit == null
                    || !selectedQuit.transform.IsChildOf(quitBackdrop))
                    EventSystem.current?.SetSelectedGameObject(quitCancelButton.gameObject);
                if (MenuPressed()
                    || Keyboard.current?.escapeKey.wasPressedThisFrame == true
                    || activeGamepad?.buttonEast.wasPressedThisFrame == true)
                    CancelQuitGame();
                return;
            }
            if (PauseMenuOpen && !settingsVisible)
            {
                RefreshPausePresentation();
                // In the pause menu, the menu button or East closes it, and nothing below runs.
                if (MenuPressed() || activeGamepad?.buttonEast.wasPressedThisFrame == true)
                    TogglePauseMenu();
                return;
            }
            if (settingsVisible && reconnectResumeNeedsNeutral)
                return;
            // A menu press is ignored during a rebind and on the frame a rebind ends, so the input
            // just bound does not also toggle the menu.
            if (!AscentInputRouter.IsRebinding
                && !AscentInputRouter.RebindEndedThisFrame
                && MenuPressed())
            {
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                if (settingsVisible) ToggleSettings(); else TogglePauseMenu();
                return;
            }
            if (game != null && game.Player != null)
                MaintainGamepadFocus();
            if (game == null || game.Player == null) return;
            if (settingsVisible)
            {
                UpdateSettingsFocusPresentation();
                UpdateDeadzonePreview();
            }
            // While rebinding, only the settings focus, the deadzone preview and the rebind
            // presentation update.
            if (AscentInputRouter.IsRebinding)
            {
                UpdateRebindPresentation();
                return;
            }
            if (PcGamepadSupport.IsCombatSuppressed)
                return;
            if (showcaseExpeditionConfirming)
            {
                UpdateShowcaseConfirmationInput();
                return;
            }
            UpdateShowcaseGamepadInput();
            // East closes settings first, then the showcase, then the hub, handling one per press.
            if (activeGamepad?.buttonEast.wasPressedThisFrame == true)
            {
                if (settingsVisible)
                {
                    PcGamepadSupport.SuppressCombatForCurrentFrame();
                    ToggleSettings();
                    return;
                }
                if (game.ChoosingHero && showcaseVisible)
                {
                    CloseShowcase();
                    return;
                }
                if (game.ChoosingHero && hubVisible)
                {
                    CloseHub();
                    return;
                }
            }
            if (game.ChoosingHero && Keyboard.current != null
                && Keyboard.current.hKey.wasPressedThisFrame)
            {
                if (hubVisible) CloseHub();
                else OpenHub();
            }
            // C flips showcaseVisible and calls OpenShowcase only when it becomes true; turning it
            // off only clears the flag.
            if (game.ChoosingHero && Keyboard.current != null
                && Keyboard.current.cKey.wasPressedThisFrame)
            {
                showcaseVisible = !showcaseVisible;
                if (showcaseVisible) OpenShowcase();
            }
            // On the frame hero selection begins, the seed field is refilled from the current run
            // and the hub and showcase flags reset; wasChoosingHero then records the edge.
            if (game.ChoosingHero && !wasChoosingHero && runSeedInput != null)
            {
                runSeedInput.SetTextWithoutNotify(game.RunSeed.ToString());
                hubVisible = false;
                showcaseVisible = false;
            }
            wasChoosingHero = game.ChoosingHero;
            if (Screen.safeArea != lastSafeArea
                || lastScreenSize.x != Screen.width
                || lastScreenSize.y != Screen.height)
                ApplySafeArea();
            if (settingsVisible)
                RefreshRebindLabels();

            var player = game.Player;
            // D6 pads the seed to six digits, so 42 shows as 000042. The zone total is fixed at 5.
            statusText.text = string.Format(
                "{0}  |  {1}  ·  시드 {2:D6}  ·  구역 {3}/{4}  ·  파편 {5}",
                player.Role.DisplayName,
                ExpeditionDifficultyCatalog.KoreanName(game.DifficultyId), game.RunSeed,
                game.Wave,
                5, game.Shards);
            RefreshPlayerAbilityReadout(player);
            RefreshPlayerVitalReadout(player);
            UpdateCombatEvent(player);
            // These development fields record the frame and sequence numbers seen by this regular
            // refresh.
            DevelopmentRegularCombatEventFrame = Time.frameCount;
            DevelopmentRegularSurvivalSequence = lastSurvivalSequence;
            DevelopmentRegularHandoffSequence = lastBossTargetHandoffSequence;

            // The combo bar appears only for Lumi with at least one stack. Its fill is remaining
            // over duration, so 1.2 of 4 seconds gives 0.3, which is not above 0.3 and turns the
            // bar orange.
            var showCombo = player.Role.Id == HeroRoleId.Lumi
                && player.LumiComboStacks > 0;
            comboRoot.gameObject.SetActive(showCombo);
            comboText.gameObject.SetActive(showCombo);
            if (showCombo)
            {
                var fill = Mathf.Clamp01(player.LumiComboRemaining
                    / player.LumiComboDuration);
                comboFill.fillAmount = fill;
                comboFill.color = fill > .3f ? player.Role.AccentColor
                    : new Color(1f, .48f, .24f);
                comboText.text = string.Format(
                    "연속 공격 {0}/3  ·  {1:0.0}초", player.LumiComboStacks,
                    player.LumiComboRemaining);
            }
            // The coordination line picks the first that applies: the synergy announcement, then
            // the charge summary, then an active party command, otherwise empty.
            string coordination = NetworkEnemyAgent.RoleSynergyAnnouncementRemaining > 0f
                ? "삼중 연계 발동 · LUMI + BRAM + NOX"
                : !string.IsNullOrEmpty(
                    NetworkEnemyAgent.RoleSynergyChargeSummary)
                    ? NetworkEnemyAgent.RoleSynergyChargeSummary
                    : game.PartyCommandRemaining > 0f
                    ? string.Format("명령 {0} {1:0.0}초",
                        CombatHudText.PartyCommand(
                            game.PartyCommandKind,
                            game.PartyCommandLabel.StartsWith("REVIVE")),
                        game.PartyCommandRemaining)
                    : string.Empty;
            waveText.text = game.CurrentRoomKoreanName + "  ·  남은 적 "
                + game.Enemies.Count + "   정예 " + game.ActiveEliteCount
                + "   연계 " + game.SynergyBursts
                + (coordination.Length > 0 ? "\n" + coordination : string.Empty);
            // The build text is hidden when the summary equals the sentinel NO BLESSINGS.
            bool showBuild = player.BuildSummary != "NO BLESSINGS";
            buildText.text = showBuild ? "축복 · " + player.BuildSummary : string.Empty;
            buildText.gameObject.SetActive(showBuild);
            bool pausedState = PauseMenuOpen || settingsVisible;
            PcGamepadSupport.SetUiCombatBlocked(networkPauseVisible || settingsVisible);
            pauseText.text = pausedState ? "계속하기" : "메뉴";
            bool showCombatChrome = !game.ChoosingHero && !game.IsHeroIntroPlaying
                && !game.IsRoomTransitioning && !game.IsBossPresentationPlaying
                && !game.IsRunOver && !game.IsRunComplete;
            statusPanel.gameObject.SetActive(showCombatChrome);
            UpdatePartyBoonHud(showCombatChrome);
            // The combat guide is shown for 6 unscaled seconds from the frame the combat chrome
            // appears, and for as long as a shared decision is pending.
            if (showCombatChrome && !wasCombatChrome) combatGuideVisibleUntil = Time.unscaledTime + 6f;
            wasCombatChrome = showCombatChrome;
            pauseButton.gameObject.SetActive(showCombatChrome && !game.IsRunOver && !game.IsRunComplete);
            settingsButton.gameObject.SetActive(showCombatChrome && !game.IsRunOver && !game.IsRunComplete);
            guideText.gameObject.SetActive(showCombatChrome && (game.IsSharedDecisionPending || Time.unscaledTime < combatGuideVisibleUntil));

            bool recoveryInputLocked = networkSession?.IsRecoveryInputLocked == true;
            UpdateReviveDirectionIndicator(player, showCombatChrome && !pausedState
                && !game.IsPaused && !recoveryInputLocked
                && !game.ChoosingRoute && !player.ShowUpgradeChoices
                && !game.IsSharedDecisionPending);
            // Touch controls are allowed on mobile, in the editor unless StoreCaptureValidation is
            // set, under ReviveApproachValidation, or when the visual-capture command-line
            // argument is present.
            bool touchControlEligible = (Application.isMobilePlatform
                || (Application.isEditor && !DevelopmentStorageScope.StoreCaptureValidation)
                || DevelopmentStorageScope.ReviveApproachValidation
                || Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentSpecialistRelicVoteVisualCapture") >= 0);
            var relicVote = NetworkExpeditionState.Active?.SpecialistRelicVote
                ?? default;
            // An active specialist relic vote hides the touch controls, and the same flag is
            // passed to UpdateSpecialistRelicVote.
            bool externalDecisionSuppressesTouch = touchControlEligible
                && showCombatChrome && !recoveryInputLocked && !pausedState
                && relicVote.Active;
            mobileRoot.gameObject.SetActive(touchControlEligible
                && showCombatChrome && !externalDecisionSuppressesTouch
                && !recoveryInputLocked && !pausedState
                && !game.IsRunOver && !game.IsRunComplete
                && !player.ShowUpgradeChoices && !game.IsSharedDecisionPending
                && !game.ChoosingRoute);
            UpdateSpecialistRelicVote(relicVote, externalDecisionSuppressesTouch);
            // The canvas scale is floored at 0.1. Below 0.75 on non-touch setups, the compact
            // guide text and layout are used.
            float guideCanvasScale = guideText.canvas != null
                ? Mathf.Max(.1f, guideText.canvas.scaleFactor) : 1f;
            bool compactGuide = !touchControlEligible && guideCanvasScale < .75f;
            ApplyCombatGuideLayout(
                game.IsSharedDecisionPending
                    ? "방장의 선택을 기다리는 중 · 원정 동기화됨"
                    : touchControlEligible ? "이동: 조이스틱  ·  전투: 오른쪽 버튼  ·  동료 명령: 집중 공격 / 집결 / 회피"
                    : compactGuide ? PcGamepadSupport.CompactCombatGuide
                    : PcGamepadSupport.CombatGuide,
                compactGuide, guideCanvasScale);
            bool canUseAbility = !player.IsDowned && !recoveryInputLocked;
            attackButton.interactable = canUseAbility;
            // Dash becomes pressable once its cooldown is at or under 0.18 seconds, while skill
            // waits for exactly zero.
            dashButton.interactable = canUseAbility && player.DashCooldownRemaining <= 0.18f;
            skillButton.interactable = canUseAbility && player.SkillCooldownRemaining <= 0f;
            // Rescue is offered only to a living, unlocked player who has a revive target or is
            // already reviving.
            bool showRescue = !recoveryInputLocked && !player.IsDowned
                && (player.HasReviveTarget || player.IsReviving);
            reviveButton.gameObject.SetActive(showRescue);
            reviveButton.interactable = showRescue;
            attackText.text = CombatHudText.MobileAttack(!canUseAbility,
                player.IsAttackQueued, player.Role.Id, player.LumiComboStacks);
            dashText.text = CombatHudText.MobileDash(!canUseAbility,
                player.IsDashQueued, player.CanDashCancelAttack,
                player.DashCooldownRemaining);
            skillText.text = CombatHudText.MobileSkill(player.Role.KoreanSkillName,
                !canUseAbility, player.SkillCooldownRemaining);
            reviveText.text = showRescue
                ? RescueHudText.Mobile(player.ReviveSelectionLabel,
                    player.IsApproachingRevive, player.IsReviving,
                    player.ReviveSelectionProgress) : string.Empty;

            if (game.ChoosingHero)
            {
                continueButton.gameObject.SetActive(game.HasCheckpoint);
                if (game.HasCheckpoint) continueText.text =
                    "원정 이어하기\n" + game.CheckpointSummary;
                UpdateHeroCardNavigation();
                var activeDifficulty = game.Difficulty;
                difficultyDescriptionText.text = ExpeditionDifficultyCatalog.KoreanName(game.DifficultyId) + "  //  "
                    + activeDifficulty.Description
                    + string.Format("  ·  적 전투력 ×{0:0.00}  ·  보상 ×{1:0.00}",
                        activeDifficulty.EnemyPower,
                        activeDifficulty.RewardMultiplier);
                // Every difficulty button is tinted from the active difficulty's color: the button
                // whose index equals the selected id is lightened 25% toward white, and the others
                // are darkened 35% toward black.
                for (int index = 0; index < difficultyButtons.Length; index++)
                    SetButtonColor(difficultyButtons[index], index == (int)game.DifficultyId
                        ? Color.Lerp(activeDifficulty.Color,Color.white,.25f)
                        : Color.Lerp(activeDifficulty.Color,Color.black,.35f));
                metaProgressionText.text = string.Format(
                    "보관 파편 {0}\n저장 데이터 v{1}",
                    MetaProgression.BankedShards,
                    MetaProgression.SaveVersion);
                // Card texts are indexed by each role's id cast to int, so roleCardTexts and
                // roleCardTypes must cover every id in HeroRoleCatalog.All.
                foreach (var role in HeroRoleCatalog.All)
                    roleCardTexts[(int)role.Id].text = role.DisplayName.ToUpper() + "\n"
                        + roleCardTypes[(int)role.Id] + "\n" + role.KoreanSkillName + "\n"
                        + string.Format(
                            "체력 {0:0}  ·  공격 {1:0}",
                            role.MaxHealth, role.BaseDamage)
                        + "\n" + MetaProgression.RoleSummary(role.Id);
            }

            // These panel updates run only on frames that passed every early return above.
            UpdateHeroIntro(player);
            UpdatePartyPanel();
            UpdateNetworkPanel();
            UpdateInvitePanel();

            UpdateModalPanels(player);

            // Focus is maintained again after the panels update, since they may have shown or
            // hidden the selected control.
            MaintainGamepadFocus();
            if (settingsVisible)
                UpdateSettingsFocusPresentation();
        }
    }
}
