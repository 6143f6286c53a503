/*
 * Runs the tester diagnostics consent prompt and exposes read-only HUD readouts.
 * UpdateTesterConsent runs while the prompt is shown. It keeps the prompt on top, blocks combat
 * input, enables the two buttons only after testerConsentReadyAt, links them to each other and
 * keeps the selection inside the prompt. Escape or the gamepad east button goes through
 * ChooseTesterConsent(0). ChooseTesterConsent either closes the prompt or, if the save fails,
 * switches it to a save-failure notice. The other members rebuild an expected HUD string or value
 * from game state and compare it with the submitted text, the rendered text, the mesh, the layout
 * bounds and the font coverage. They return a bool and a detail string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Applies a consent choice. Choices are ignored while the prompt is hidden or before
        /// testerConsentReadyAt. On a successful save, or on choice 0 after a failed save, the
        /// prompt closes. On any other failed save the prompt stays open and shows the failure
        /// notice.
        /// </summary>
        void ChooseTesterConsent(int choice)
        {
            if (!TesterConsentVisible || Time.unscaledTime < testerConsentReadyAt)
            {
                return;
            }

            // Once a save has failed, choice 0 closes the prompt without calling SetInGameConsent
            // again. The current run then continues in the state the failure notice describes.
            if (testerConsentSaveFailed && choice == 0)
            {
                // Closing order: hide the prompt, then clear transient player input so the
                // confirming press does not reach gameplay. Combat stays blocked only if the pause
                // menu or settings are still open, and combat is also suppressed for this frame.
                // Finally the selection saved before the prompt opened is restored and the local
                // report menu is refreshed.
                testerConsentRoot.gameObject.SetActive(false);
                game?.Player?.ClearTransientInput();
                PcGamepadSupport.SetUiCombatBlocked(PauseMenuOpen || settingsVisible);
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                EventSystem.current?.SetSelectedGameObject(testerConsentPreviousSelection);
                RefreshLocalReportMenu();
            }
            else if (TesterDiagnostics.SetInGameConsent(choice))
            {
                testerConsentRoot.gameObject.SetActive(false);
                game?.Player?.ClearTransientInput();
                PcGamepadSupport.SetUiCombatBlocked(PauseMenuOpen || settingsVisible);
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                EventSystem.current?.SetSelectedGameObject(testerConsentPreviousSelection);
                RefreshLocalReportMenu();
            }
            else
            {
                // A failed save is not a withdrawal. Until a save succeeds, automatic
                // diagnostics may otherwise resume on the next launch.
                testerConsentSaveFailed = true;
                // Relabels the index 1 button and replaces the body with the save-failure
                // explanation. Selection moves to index 1, and UpdateTesterConsent also defaults
                // to index 1 once testerConsentSaveFailed is set.
                testerConsentChoices[1].GetComponentInChildren<Text>().text =
                    "아니오 · 이번 실행만 전송 없이";
                testerConsentBody.text =
                    "현재 실행의 수집·전송은 중단했습니다. 다만 선택을 PC에 저장하지 못했습니다.\n\n" +
                    "다음 실행에는 이전 동의가 적용되어 자동 전송이 다시 시작될 수 있습니다.\n" +
                    "저장 공간과 폴더 쓰기 권한을 확인한 뒤, 설정에서 철회를 다시 저장해 주세요.\n\n" +
                    "아니오 버튼을 누르면 이번 실행은 수집 없이 계속합니다. 저장 실패를 동의 철회 완료로 처리하지 않습니다.";
                EventSystem.current?.SetSelectedGameObject(testerConsentChoices[1].gameObject);
            }
        }

        /// <summary>
        /// Returns false and does nothing while the prompt is hidden. Otherwise it does the
        /// per-frame upkeep and returns true.
        /// </summary>
        bool UpdateTesterConsent()
        {
            if (!TesterConsentVisible)
            {
                return false;
            }

            // Moving the prompt to the last sibling makes it draw above any UI created or
            // reordered after it.
            testerConsentRoot.SetAsLastSibling();
            // Do not combine block-all mode with its own Cancel path. Otherwise
            // a single controller Cancel release can close the prompt and then
            // immediately select the default No choice in the same frame.
            PcGamepadSupport.SetUiCombatBlocked(true);
            // The buttons stay non-interactable until the ready time, which matches the early
            // return in ChooseTesterConsent. This stops a held or buffered press from answering
            // the prompt as soon as it appears.
            foreach (Button choice in testerConsentChoices)
            {
                choice.interactable = Time.unscaledTime >= testerConsentReadyAt;
            }

            // Every direction on each button points to the other button. This assumes exactly two
            // choices, because 1 - index for a third button would be -1.
            for (int index = 0; index < testerConsentChoices.Length; index++)
            {
                SetExplicitNavigation(
                    testerConsentChoices[index],
                    testerConsentChoices[1 - index],
                    testerConsentChoices[1 - index],
                    testerConsentChoices[1 - index],
                    testerConsentChoices[1 - index]);
            }

            // If the selection is null or outside the prompt, for example after a click elsewhere,
            // it is pulled back to the default button. The language options panel is exempt so it
            // can keep its own selection.
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            if (!languageOptionsVisible &&
                (selected == null || !selected.transform.IsChildOf(testerConsentRoot)))
            {
                EventSystem.current?.SetSelectedGameObject(
                    testerConsentChoices[testerConsentSaveFailed ? 1 : 0].gameObject);
            }

            // Escape or the gamepad east button counts as choice 0. It still passes the ready-time
            // gate inside ChooseTesterConsent.
            if (!languageOptionsVisible &&
                ((Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) ||
                    (Gamepad.current?.buttonEast.wasPressedThisFrame ?? false)))
            {
                ChooseTesterConsent(0);
            }

            return true;
        }

        public Button DevelopmentConsentChoice(int index) => testerConsentChoices[index];
        public int DevelopmentConsentChoiceCount => testerConsentChoices.Length;

        /// <summary>
        /// False when the body text is missing. Otherwise the preferred text height may exceed the
        /// rect height by at most 1 unit.
        /// </summary>
        public bool DevelopmentConsentTextFits => testerConsentBody != null &&
            testerConsentBody.preferredHeight <= testerConsentBody.rectTransform.rect.height + 1f;

        /// <summary>
        /// These frame numbers start at -1, which no real frame count can equal, so an unrecorded
        /// presentation stays distinguishable.
        /// </summary>
        public int DevelopmentCombatEventUpdateFrame { get; private set; } = -1;
        public int DevelopmentBossRunePresentedFrame { get; private set; } = -1;
        public int DevelopmentBossHandoffPresentedFrame { get; private set; } = -1;
        public int DevelopmentLateCombatEventRefreshes { get; private set; }
        public int DevelopmentRegularSurvivalSequence { get; private set; }
        public int DevelopmentRegularHandoffSequence { get; private set; }
        public float DevelopmentRuneBannerDeadline => bossRuneResultVisibleUntil;

        /// <summary>
        /// Checks the boss rune result banner against an expected text, sequence and deadline
        /// without changing it. Before the deadline the banner must be visible, fully rendered,
        /// inside its rect, framed and at the expected alpha. At or after the deadline it must be
        /// hidden.
        /// </summary>
        public bool DevelopmentRuneBannerLifetimeReadout(
            string expected,
            int sequence,
            float deadline,
            out string detail)
        {
            var text = bossRuneResultText as LocalizedUiText;
            var remaining = deadline - Time.unscaledTime;
            // The sequence must match both the rendered banner and CombatFeedback, and the stored
            // deadline must match the expected one. Otherwise a newer banner has replaced the one
            // being checked.
            var stable = lastBossRuneResultSequence == sequence &&
                CombatFeedback.LocalBossRuneResultSequence == sequence &&
                bossRuneResultVisibleUntil == deadline;
            var visible = BossRuneResultBannerVisible;
            // The text is complete when the canonical text, the mesh's canonical and rendered
            // copies and the visible character count all agree with the expected string.
            var complete = text != null && text.text == expected &&
                text.DevelopmentMeshCanonical == expected &&
                text.DevelopmentMeshRendered == text.RenderedText &&
                text.cachedTextGenerator.characterCountVisible == text.RenderedText.Length;
            var mesh = text?.canvasRenderer.GetMesh();
            var fits = mesh != null && mesh.vertexCount > 0 && text != null;
            // Every mesh vertex must lie within the text rect, with a 0.5 unit tolerance on each
            // side. A missing or empty mesh counts as not fitting.
            if (fits)
            {
                foreach (var vertex in mesh.vertices)
                {
                    if (vertex.x < text.rectTransform.rect.xMin - 0.5f || vertex.x > text.rectTransform.rect.xMax + 0.5f ||
                        vertex.y < text.rectTransform.rect.yMin - 0.5f || vertex.y > text.rectTransform.rect.yMax + 0.5f)
                    {
                        fits = false;
                        break;
                    }
                }
            }
            // Elapsed time is measured from a 2.25 second lifetime. Alpha rises from 0.8 to 1 over
            // the first 0.1 s and falls to 0 over the last 0.28 s, and the lower value wins. For
            // example, remaining 2.2 gives elapsed 0.05 and alpha min(0.9, 1) = 0.9. Remaining
            // 0.14 gives min(1, 0.5) = 0.5.
            var elapsed = 2.25f - remaining;
            var expectedAlpha = Mathf.Min(
                Mathf.Lerp(0.8f, 1f, Mathf.Clamp01(elapsed / 0.1f)),
                Mathf.Clamp01(remaining / 0.28f));
            var alphaMatches = Mathf.Abs(BossRuneResultBannerAlpha - expectedAlpha) <= 0.00001f;
            // The visibility checks apply only while time remains. After the deadline only the
            // hidden state is required.
            var ready = stable && (remaining > 0f
                ? (visible && complete && fits && BossRuneResultBannerFramed && alphaMatches)
                : !visible);
            detail = $"unscaled={Time.unscaledTimeAsDouble:R} popupFrame={bossRuneResultPopupFrame} bannerDeadline={bossRuneResultVisibleUntil:R} " +
                $"expectedDeadline={deadline:R} remaining={remaining:R} stable={stable} visible={visible} " +
                $"complete={complete} fits={fits} framed={BossRuneResultBannerFramed} alpha={BossRuneResultBannerAlpha:R} " +
                $"expectedAlpha={expectedAlpha:R} alphaMatches={alphaMatches} presentations={BossRuneResultBannerPresentations} " +
                $"canonical=[{text?.text.Replace('\n', '|')}] rendered=[{text?.RenderedText.Replace('\n', '|')}] " +
                $"meshFrame={text?.DevelopmentMeshFrame} fontPixels={BossRuneResultRestingFontPixels:R} readOnly=True forcedRebuild=False";
            return ready;
        }

        /// <summary>
        /// Ready when the combat event text equals the expected copy, its mesh matches,
        /// DevelopmentSurvivalEventLocale passes and the event has not expired. Details stay
        /// "priority=missing" when the event text is not a LocalizedUiText.
        /// </summary>
        public bool DevelopmentEventPriorityReadoutReady(string expected, out string details)
        {
            details = "priority=missing";
            if (!(combatEventText is LocalizedUiText text))
            {
                return false;
            }
            var canonical = text.text == expected;
            var rendered = text.DevelopmentMeshCanonical == expected && text.DevelopmentMeshRendered == text.RenderedText;
            var locale = DevelopmentSurvivalEventLocale(out var survivalEvent);
            var remaining = combatEventVisibleUntil - Time.unscaledTime;
            details = $"updateFrame={DevelopmentCombatEventUpdateFrame} regularFrame={DevelopmentRegularCombatEventFrame} " +
                $"regularSurvivalSequence={DevelopmentRegularSurvivalSequence} regularHandoffSequence={DevelopmentRegularHandoffSequence} " +
                $"lateFrame={DevelopmentLateCombatEventFrame} lateRefreshes={DevelopmentLateCombatEventRefreshes} " +
                $"runeFrame={DevelopmentBossRunePresentedFrame} handoffFrame={DevelopmentBossHandoffPresentedFrame} " +
                $"renderedSurvivalSequence={lastSurvivalSequence} renderedRuneSequence={lastBossRuneResultSequence} " +
                $"renderedHandoffSequence={lastBossTargetHandoffSequence} eventRemaining={remaining:R} copy={canonical} mesh={rendered} locale={locale} " +
                $"expected=[{expected.Replace('\n', '|')}] actual=[{text.text.Replace('\n', '|')}] {survivalEvent} " +
                "readOnly=True forcedRebuild=False";
            return canonical && rendered && locale && remaining > 0f;
        }

        /// <summary>
        /// Checks that the party title shows the localized header with the player count. It must
        /// also be fully meshed, lie inside its rect both by mesh bounds and by each vertex, have a
        /// glyph in the font for every visible character and use a font size of at least 15.
        /// </summary>
        public bool DevelopmentPartyHeaderLocaleReady(out string detail)
        {
            var title = partyTitleText as LocalizedUiText;
            // Unlisted languages fall back to the Korean title. When networkSession is null the
            // count interpolates as empty, giving for example "Co-op Party /3".
            var expected = $"{GameLocalization.Current switch { GameLanguage.English => "Co-op Party", GameLanguage.Japanese => "協力パーティー", GameLanguage.Spanish => "Partida cooperativa", _ => "협동 파티" }} {networkSession?.ConnectedPlayers}/3";
            var mesh = title?.canvasRenderer.GetMesh();
            var complete = title != null && title.gameObject.activeInHierarchy && title.RenderedText.Contains(expected) &&
                title.DevelopmentMeshCanonical == title.text && title.DevelopmentMeshRendered == title.RenderedText &&
                title.cachedTextGenerator.characterCountVisible == title.RenderedText.Length && mesh != null && mesh.vertexCount > 0;
            var fits = title != null && mesh != null && mesh.bounds.min.x >= title.rectTransform.rect.xMin - 0.5f &&
                mesh.bounds.max.x <= title.rectTransform.rect.xMax + 0.5f && mesh.bounds.min.y >= title.rectTransform.rect.yMin - 0.5f &&
                mesh.bounds.max.y <= title.rectTransform.rect.yMax + 0.5f;
            var vertexMinimum = new Vector2(float.MaxValue, float.MaxValue);
            var vertexMaximum = new Vector2(float.MinValue, float.MinValue);
            var verticesFit = title != null && mesh != null && mesh.vertexCount > 0;
            if (title != null && mesh != null)
            {
                foreach (var vertex in mesh.vertices)
                {
                    vertexMinimum = Vector2.Min(vertexMinimum, vertex);
                    vertexMaximum = Vector2.Max(vertexMaximum, vertex);
                    verticesFit &= vertex.x >= title.rectTransform.rect.xMin - 0.5f &&
                        vertex.x <= title.rectTransform.rect.xMax + 0.5f &&
                        vertex.y >= title.rectTransform.rect.yMin - 0.5f &&
                        vertex.y <= title.rectTransform.rect.yMax + 0.5f;
                }
            }
            // Counts visible characters the font has no glyph for. Control and whitespace
            // characters are skipped because they never need one.
            var missingCharacters = 0;
            if (title != null)
            {
                foreach (var character in title.RenderedText)
                {
                    if (!char.IsControl(character) && !char.IsWhiteSpace(character) && !title.font.HasCharacter(character))
                    {
                        missingCharacters++;
                    }
                }
            }
            detail = $"language={GameLocalization.Current} frame={Time.frameCount} meshFrame={title?.DevelopmentMeshFrame} " +
                $"complete={complete} fits={fits} verticesFit={verticesFit} vertexMinimum={vertexMinimum:R} " +
                $"vertexMaximum={vertexMaximum:R} bounds={mesh?.bounds:R} rect={title?.rectTransform.rect:R} " +
                $"missing={missingCharacters} font={title?.fontSize} expected=[{expected}] rendered=[{title?.RenderedText}] " +
                "readOnly=True forcedRebuild=False";
            // The font size is read only after complete has already required a non-null title.
            return complete && fits && verticesFit && missingCharacters == 0 && title.fontSize >= 15;
        }

        /// <summary>
        /// Builds one entry per party row whose identity is an active LocalizedUiText, joined with
        /// " // ". It returns an empty string when no row qualifies.
        /// </summary>
        public string DevelopmentPartyConnectionReadout()
        {
            var readouts = new List<string>();
            for (var index = 0; index < partyHudRows.Length; index++)
            {
                var identity = partyHudRows[index]?.Identity as LocalizedUiText;
                if (identity == null || !identity.gameObject.activeInHierarchy)
                {
                    continue;
                }
                readouts.Add($"row={index} canonical=[{identity.text.Replace('\n', '|')}] " +
                    $"rendered=[{identity.RenderedText.Replace('\n', '|')}] mesh=[{identity.DevelopmentMeshRendered?.Replace('\n', '|')}] " +
                    $"meshFrame={identity.DevelopmentMeshFrame} font={identity.fontSize} " +
                    $"complete={identity.DevelopmentMeshCanonical == identity.text && identity.DevelopmentMeshRendered == identity.RenderedText && identity.cachedTextGenerator.characterCountVisible == identity.RenderedText.Length}");
            }
            return string.Join(" // ", readouts);
        }

        public int DevelopmentResizeCanvasSyncs { get; private set; }

        /// <summary>
        /// Survival combat event counters and ages exposed for inspection. Only their values are
        /// read in this file.
        /// </summary>
        public int SurvivalCombatEventPresentations { get; private set; }
        public int SurvivalCombatEventActionMask { get; private set; }
        public float LastSurvivalCombatEventPresentationAge { get; private set; }
        public float MaximumSurvivalCombatEventPresentationAge { get; private set; }
        public int SurvivalCombatEventTimelineSeeks { get; private set; }
        public int SurvivalCombatEventLateSkipped { get; private set; }
        public string CombatEventLabel => combatEventText != null ? combatEventText.text : string.Empty;
        /// <summary>
        /// False for a missing or empty label. Otherwise the preferred width may exceed the rect
        /// width by at most 1 unit.
        /// </summary>
        public bool CombatEventFits => combatEventText != null &&
            !string.IsNullOrEmpty(combatEventText.text) &&
            combatEventText.preferredWidth <= combatEventText.rectTransform.rect.width + 1f;

        /// <summary>
        /// False whenever game is null, even if a network or fallback pause panel flag is set.
        /// </summary>
        bool PauseMenuOpen => game != null && (game.IsPaused || networkPauseVisible || fallbackPauseVisible);

        public int ShowcaseGamepadRoleCommands { get; private set; }
        public int ShowcaseGamepadCosmeticCommands { get; private set; }
        public int ShowcaseGamepadActionCommands { get; private set; }
        public int ShowcaseGamepadViewCommands { get; private set; }
        public int ShowcaseGamepadLineupCommands { get; private set; }
        public int ShowcasePromptSchemesValidated { get; private set; }
        public int ShowcaseConfirmationPresentations { get; private set; }
        public int ShowcaseConfirmationCompletions { get; private set; }
        public int ShowcaseConfirmationSkipRequests { get; private set; }
        public int ShowcaseConfirmationGlyphRoleMask { get; private set; }
        public float ShowcaseConfirmationMaximumProgress { get; private set; }
        public bool ShowcaseTransitionBridgeReady { get; private set; }

        public bool ShowcaseTransitionInputUnlockReady { get; private set; }
        public bool HeroIntroIdentityContrastReady { get; private set; }
        public bool HeroIntroIdentityLayoutReady { get; private set; }
        public int HeroIntroIdentityAspectMask { get; private set; }
        public int ShowcaseLaunchPrewarmPasses { get; private set; }
        public bool ShowcaseLaunchResourcesPrepared => showcaseLaunchResourcesPrepared;
        public int ShowcaseLaunchFrameSampleCount => showcaseLaunchFrameSamples.Count;
        public float ShowcaseLaunchAverageFrameMs => AverageShowcaseLaunchFrameMs();
        /// <summary>
        /// The 95th percentile of the sampled showcase launch frame times, in milliseconds.
        /// </summary>
        public float ShowcaseLaunchP95FrameMs => PercentileShowcaseLaunchFrameMs(0.95f);
        public int PartyHudVisibleMembers { get; private set; }
        public int PartyHudSkillCooldownMembers { get; private set; }
        public byte PartyHudRoleMask { get; private set; }
        public bool PartyHudObservedDowned { get; private set; }
        public bool PartyHudReviveInterruptionVisible { get; private set; }
        public bool PartyHudReviveProtectionVisible { get; private set; }
        public bool PartyHudReviveProtectionEndingVisible { get; private set; }
        public bool PartyHudDefeatGraceVisible { get; private set; }
        public bool PartyHudDefeatFeedbackVisible { get; private set; }
        public bool CharacterShowcaseVisible => showcaseVisible && showcasePanel != null && showcasePanel.gameObject.activeInHierarchy;
        public bool ShowcaseCosmeticLayoutReady => ValidateShowcaseCosmeticLayout();
        public bool ShowcaseLineupSelectionLayoutReady => ValidateShowcaseLineupSelectionLayout();
        public bool ShowcaseLineupDragForwardersReady => ValidateShowcaseLineupDragForwarders();
        public bool ShowcaseExpeditionConfirming => showcaseExpeditionConfirming;

        /// <summary>
        /// True only while an expedition confirmation is running and its button is both active and
        /// interactable.
        /// </summary>
        public bool ShowcaseConfirmationInputLocked =>
            showcaseExpeditionConfirming && showcaseConfirmationButton != null &&
            showcaseConfirmationButton.gameObject.activeInHierarchy &&
            showcaseConfirmationButton.interactable;

        public bool ShowcaseConfirmationPresentationReady => ValidateShowcaseConfirmationPresentation();
        public HeroRoleId ShowcaseConfirmationRole => showcaseConfirmationRole;
        public bool NetworkPanelVisible => networkPanel != null && networkPanel.gameObject.activeInHierarchy;
        public bool NetworkPauseVisible => networkPauseVisible && pausePanel != null && pausePanel.gameObject.activeInHierarchy;
        /// <summary>
        /// Requires the pause panel to be up, combat input to be blocked and the leave button to be
        /// usable and showing the idle label. Any other label counts as not ready.
        /// </summary>
        public bool NetworkPauseLeaveReady => NetworkPauseVisible && PcGamepadSupport.IsUiCombatBlocked && pauseLeaveButton != null &&
            pauseLeaveButton.gameObject.activeInHierarchy && pauseLeaveButton.interactable && pauseLeaveText != null &&
            pauseLeaveText.text == NetworkLeaveIdleLabel;
        public string NetworkPauseLeaveLabel => pauseLeaveText?.text ?? string.Empty;
        public bool CombatGuideVisible => guideText != null && guideText.gameObject.activeInHierarchy;
        public bool ReviveDirectionIndicatorVisible => reviveDirectionRoot != null && reviveDirectionRoot.gameObject.activeInHierarchy;
        public string ReviveDirectionIndicatorLabel => reviveDirectionText?.text ?? string.Empty;
        public float ReviveDirectionIndicatorDistance { get; private set; }
        public bool DevelopmentMobileReviveVisible => reviveButton != null &&
            reviveButton.gameObject.activeInHierarchy && reviveButton.interactable;
        public string DevelopmentMobileReviveLabel => reviveText?.text ?? string.Empty;
        /// <summary>
        /// Uses the localized rendered text when available, the plain text otherwise, and an empty
        /// string when there is no text.
        /// </summary>
        public string DevelopmentMobileReviveRenderedLabel =>
            reviveText is LocalizedUiText localized ? localized.RenderedText : reviveText?.text ?? string.Empty;
        public bool DevelopmentMobileReviveSubmittedCopyReady =>
            reviveText is LocalizedUiText text &&
            text.DevelopmentMeshCanonical == text.text &&
            text.DevelopmentMeshRendered == text.RenderedText &&
            text.cachedTextGenerator.characterCountVisible == text.RenderedText.Length;

        /// <summary>
        /// Rebuilds the ability line from the player's cooldown, downed, protection, shield, dodge
        /// and dash state, then checks the HUD against it. With no player the expected text is
        /// empty.
        /// </summary>
        public bool DevelopmentDashAbilityReadoutReady(out string detail)
        {
            var player = game?.Player;
            var text = abilityText as LocalizedUiText;
            var canonical = player == null ? string.Empty :
                CombatHudText.Abilities(
                    player.Role.KoreanSkillName,
                    player.DashCooldownRemaining,
                    player.SkillCooldownRemaining,
                    player.IsDowned,
                    player.IsReviveProtected,
                    player.ReviveProtectionRemaining,
                    player.IsPartyShielded,
                    player.PartyShieldRemaining,
                    player.IsPerfectDodgeBonusReady,
                    player.Role.Id,
                    player.IsDashing,
                    player.IsDashQueued);
            var mesh = text?.canvasRenderer.GetMesh();
            var rendered = text != null && text.gameObject.activeInHierarchy &&
                text.text == canonical &&
                text.DevelopmentMeshCanonical == canonical &&
                text.DevelopmentMeshRendered == text.RenderedText &&
                text.RenderedText == GameLocalization.TranslateUi(canonical) &&
                text.cachedTextGenerator.characterCountVisible == text.RenderedText.Length &&
                mesh != null && mesh.vertexCount > 0;
            // DevelopmentCombatStatusTextFits reports clipping and layout separately; both values
            // appear in the detail string.
            var fits = DevelopmentCombatStatusTextFits(out var clipped, out var layout);
            var missingCharacters = 0;
            if (text != null)
            {
                foreach (var character in text.RenderedText)
                {
                    if (!char.IsControl(character) && !char.IsWhiteSpace(character) && !text.font.HasCharacter(character))
                    {
                        missingCharacters++;
                    }
                }
            }
            // In languages other than Korean the rendered text must contain no Hangul, so an
            // untranslated fragment fails. The Hangul check runs only after rendered has confirmed
            // the text is not null.
            var ready = rendered && fits && missingCharacters == 0 &&
                (GameLocalization.Current == GameLanguage.Korean || !GameLocalization.HasHangul(text.RenderedText));
            detail = $"complete={rendered} fits={fits} clipped={clipped} missing={missingCharacters} " +
                $"layout={layout} canonical={canonical} rendered={text?.RenderedText} " +
                $"submittedCanonical={text?.text} meshCanonical={text?.DevelopmentMeshCanonical} " +
                "readOnly=True forcedRebuild=False";
            return ready;
        }

        /// <summary>
        /// Yields 36 ability strings: 3 roles × dashing or not × queued or not × 3 states. The
        /// states are plain cooldowns, zero cooldowns with protection, shield and dodge bonus
        /// active, and downed with all of those.
        /// </summary>
        public static IEnumerable<string> DevelopmentDashAbilityLocaleSamples()
        {
            foreach (var role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            {
                var skill = HeroRoleCatalog.Get(role).KoreanSkillName;
                foreach (var dashing in new[] { false, true })
                foreach (var queuedByAttack in new[] { false, true })
                {
                    yield return CombatHudText.Abilities(skill, 1.6f, 3.2f, false, false, 0f, false, 0f, false, role, dashing, queuedByAttack);
                    yield return CombatHudText.Abilities(skill, 0f, 0f, false, true, 0.2f, true, 1.2f, true, role, dashing, queuedByAttack);
                    yield return CombatHudText.Abilities(skill, 1.6f, 3.2f, true, true, 0.2f, true, 1.2f, true, role, dashing, queuedByAttack);
                }
            }
        }

        /// <summary>
        /// Checks the health copy, the fill amount, the drawn fill width and the colour against
        /// values recomputed from the player. It fails when there is no player.
        /// </summary>
        public bool DevelopmentPlayerVitalFrameReady(out string detail)
        {
            var player = game?.Player;
            var text = healthText as LocalizedUiText;
            var canonical = player == null ? string.Empty : CombatHudText.Health(
                player.Health, player.MaxHealth, player.IsDowned, player.DownedReviveProgress,
                player.HasDownedTimer, player.DownedTimeRemaining);
            // While downed the bar shows revive progress. Otherwise it shows health over max, and
            // a max of 0 or less gives 0. For example, health 30 of 100 gives 0.3.
            var fraction = player == null ? 0f : player.IsDowned ? player.DownedReviveProgress :
                player.MaxHealth <= 0f ? 0f : Mathf.Clamp01(player.Health / player.MaxHealth);
            var mesh = healthFill?.canvasRenderer.GetMesh();
            // Width of the drawn fill mesh as a fraction of the fill rect; the divisor is at least
            // 1. It is -1 when there is no mesh and 0 when the mesh has no vertices.
            var renderedWidth = mesh == null ? -1f : mesh.vertexCount == 0 ? 0f :
                mesh.bounds.size.x / Mathf.Max(1f, healthFill.rectTransform.rect.width);
            // Revive protection tints the role accent 62% toward white. Otherwise the accent is
            // used above 0.35 and red at or below it, so the 0.3 example is red.
            var expectedColor = player == null ? Color.clear :
                player.IsReviveProtected ? Color.Lerp(player.Role.AccentColor, Color.white, 0.62f) :
                fraction > 0.35f ? player.Role.AccentColor : new Color(1f, 0.24f, 0.34f);
            var copyReady = text != null && text.gameObject.activeInHierarchy &&
                text.text == canonical && text.DevelopmentMeshCanonical == canonical &&
                text.DevelopmentMeshRendered == text.RenderedText &&
                text.RenderedText == GameLocalization.TranslateUi(canonical) &&
                text.cachedTextGenerator.characterCountVisible == text.RenderedText.Length;
            // The fill amount must match within 0.00001 and the drawn width within 0.005. The
            // colour must match exactly.
            var meterReady = healthFill != null && Mathf.Abs(healthFill.fillAmount - fraction) <= 0.00001f &&
                Mathf.Abs(renderedWidth - fraction) < 0.005f && healthFill.color == expectedColor;
            detail = $"frame={Time.frameCount} health={player?.Health:R} max={player?.MaxHealth:R} downed={player?.IsDowned} " +
                $"copy={copyReady} bar={meterReady} expected={canonical.Replace('\n', '|')} " +
                $"canonical={text?.text.Replace('\n', '|')} submitted={text?.DevelopmentMeshCanonical.Replace('\n', '|')} " +
                $"rendered={text?.RenderedText.Replace('\n', '|')} " +
                $"fraction={fraction:R} fill={healthFill?.fillAmount:R} meshFraction={renderedWidth:R} readOnly=True forcedRebuild=False";
            return player != null && copyReady && meterReady;
        }
    }
}
