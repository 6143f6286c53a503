/*
 * Read-only checks and a few test hooks that let development probes inspect the live runtime UI
 * without going through its normal update path. Most members are properties that read existing
 * panels, texts and canvas groups and report pass or fail, counts or formatted diagnostic strings.
 * Layout checks measure bounds relative to `safeRoot` or another container and test containment,
 * overlap and text fit. A handful of methods change state on purpose: they force a refresh, select
 * or continue on the result screen, or swap in long names for the result party. The observed
 * counters and masks have private setters, so they are written elsewhere in the class and only
 * exposed here.
 */
using System.Collections.Generic;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Passes only when the panel is framed, the footer has no overlaps and every layout
        /// profile check passes; `&amp;&amp;` short-circuits, so the profile check runs only after
        /// the first two succeed.
        /// </summary>
        public bool SettingsResponsiveLayoutReady
            => SettingsPanelFramed && SettingsFooterOverlapFree && DevelopmentProbeSettingsLayoutProfiles();

        public bool SettingsNavigationReady => ValidateSettingsNavigation(SettingsTwoColumnLayout);
        /// <summary>
        /// Graphics setting buttons count only in the two-column layout. For example, 10 controller
        /// selectables plus 4 graphics buttons give 14 there and 10 in a single column.
        /// </summary>
        public int SettingsNavigationSelectableCount => SettingsControllerSelectables().Length
            + (SettingsTwoColumnLayout ? graphicsSettingButtons.Length : 0);
        /// <summary>
        /// Any alpha above 0.90 counts as visible, so a focus canvas part-way through a fade-in is
        /// reported as not yet shown.
        /// </summary>
        public bool SettingsFocusVisible => settingsFocusCanvas != null && settingsFocusCanvas.alpha > 0.90f;
        public int SettingsFocusTransitions { get; private set; }
        public int SettingsInputSchemeTransitions { get; private set; }
        public string SettingsInputPrompt => settingsNoteText?.text ?? string.Empty;
        public int SettingsAudioPreviewRequests { get; private set; }
        public int SettingsAudioPreviewSignals { get; private set; }
        public int SettingsHapticPreviewRequests { get; private set; }
        public int SettingsDeadzonePreviewSamples { get; private set; }
        public float SettingsDeadzoneRawMagnitude { get; private set; }
        public float SettingsDeadzoneFilteredMagnitude { get; private set; }
        public float SettingsDeadzoneMarkerFraction { get; private set; }
        public string SettingsRebindProfile => rebindProfileGamepad ? "GAMEPAD" : "KEYBOARD";
        public int SettingsRebindProfileSwitches { get; private set; }
        /// <summary>
        /// Reads 0 when no reset-all hold object exists.
        /// </summary>
        public float SettingsResetAllHoldProgress => resetAllBindingsHold?.Progress ?? 0f;
        /// <summary>
        /// Calls `GetComponent` on every access rather than caching the result.
        /// </summary>
        public Canvas RuntimeUiCanvas => GetComponent<Canvas>();
        /// <summary>
        /// Runs the recovery overlay refresh once outside the late pass, so its captions follow a
        /// language switch made by a probe.
        /// </summary>
        public void DevelopmentRefreshRecoveryLocalization() => UpdateRecoveryTransitionOverlay();
        public int SettingsResetAllHoldCancellations => resetAllBindingsHold?.CancellationCount ?? 0;

        /// <summary>
        /// Bounds are measured in the local space of `settingsControllerRoot` and rounded to whole
        /// units. This puts the two reset buttons, the hint and the note in one coordinate system,
        /// so horizontal and vertical overlaps can be read straight off the string.
        /// </summary>
        public string SettingsFooterDiagnostic
        {
            get
            {
                // Returns a fixed marker when any measured element is missing, instead of
                // measuring a partial set.
                if (settingsControllerRoot == null || resetProfileBindingsButton == null ||
                    resetBindingsButton == null || rebindHintText == null || settingsNoteRoot == null)
                    return "unavailable";
                Bounds profile = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, resetProfileBindingsButton.transform);
                Bounds all = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, resetBindingsButton.transform);
                Bounds hint = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, rebindHintText.rectTransform);
                Bounds note = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, settingsNoteRoot);
                return $"profileReset:{profile.min.x:0}-{profile.max.x:0} allReset:{all.min.x:0}-{all.max.x:0} resetY:{all.min.y:0}-{all.max.y:0} hint:{hint.min.y:0}-{hint.max.y:0} note:{note.min.y:0}-{note.max.y:0}";
            }
        }

        public bool RecoveryTransitionVisible => recoveryTransitionPanel != null && recoveryTransitionPanel.gameObject.activeInHierarchy;
        /// <summary>
        /// Requires both the session-side recovery lock and the visible effect: all three combat
        /// buttons non-interactive and the mobile controls deactivated. Having only one of the two
        /// is not enough.
        /// </summary>
        public bool RecoveryCombatInputsDisabled => networkSession?.IsRecoveryInputLocked == true
            && attackButton != null && !attackButton.interactable
            && dashButton != null && !dashButton.interactable
            && skillButton != null && !skillButton.interactable
            && mobileRoot != null && !mobileRoot.gameObject.activeSelf;
        public int RecoveryTransitionObservedStageMask { get; private set; }
        public int RecoveryTransitionPresentations { get; private set; }
        public bool RecoveryCombatInputLockObserved { get; private set; }
        public bool RecoveryCameraFadeObserved { get; private set; }
        /// <summary>
        /// Compares against the exact Korean completion caption, and accepts a fill of 0.999 or
        /// more so float rounding near 1 still passes.
        /// </summary>
        public bool RecoveryCompleteMessageConsistent =>
            recoveryTransitionInputText != null && recoveryTransitionInputText.text == "복구 완료 · 조작을 다시 사용할 수 있습니다" &&
            recoveryTransitionProgressFill.fillAmount >= 0.999f;
        /// <summary>
        /// Reads `recoveryTransitionCanvas` without a null check, so it needs the recovery overlay
        /// to be built.
        /// </summary>
        public float DevelopmentRecoveryOpacity => recoveryTransitionCanvas.alpha;

        /// <summary>
        /// Checks whichever recovery view is showing, either the compact completion panel or the
        /// glyph frame of the transition. It tests framing inside `safeRoot`, text fit, font
        /// coverage, physical text size, sibling order and, when asked, full opacity. The
        /// diagnostic is always filled so a failure can be read back.
        /// </summary>
        public bool DevelopmentRecoveryLayoutReady(
            out string diagnostic,
            bool requireOpaque = false)
        {
            // Forces a canvas rebuild first, so preferred sizes, rects and text generators reflect
            // the current state and not the previous frame.
            Canvas.ForceUpdateCanvases();
            bool complete = recoveryCompletePanel.gameObject.activeInHierarchy;
            RectTransform frame = complete
                ? recoveryCompletePanel
                : (RectTransform)recoveryGlyphOuter.parent;
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, frame);
            // Only the min and max corners of the bounds are tested, which is enough for an
            // axis-aligned box.
            bool framed = safeRoot.rect.Contains(bounds.min) && safeRoot.rect.Contains(bounds.max);
            List<Text> texts = complete
                ? new List<Text> { recoveryCompleteTitle, recoveryCompleteBody }
                : new List<Text>
                {
                    recoveryTransitionTitleText,
                    recoveryTransitionStageText,
                    recoveryTransitionDetailText,
                    recoveryTransitionInputText
                };
            // The per-step labels exist only in the transition view, so the completion panel is
            // checked with just its title and body.
            if (!complete) texts.AddRange(recoveryTransitionStepTexts);
            bool fits = true, localizedFontClear = true, physicalHeightReadable = true,
                glyphsRendered = true, topmost, presented;
            string overflow = string.Empty;
            // Combines the canvas scale factor with the frame's own scale, which turns a font size
            // in points into an approximate on-screen size.
            float physicalScale =
                recoveryTransitionPanel.GetComponentInParent<Canvas>().scaleFactor * frame.localScale.x;
            foreach (Text text in texts)
            {
                // A 1-unit tolerance absorbs rounding in preferred sizes. A 120.6-wide text still
                // fits a 120-wide rect, while 121.2 does not.
                bool localFits = text.preferredWidth <= text.rectTransform.rect.width + 1f &&
                    text.preferredHeight <= text.rectTransform.rect.height + 1f;
                fits &= localFits;
                if (!localFits) overflow +=
                    $" {text.name}:{text.preferredWidth:F1}x{text.preferredHeight:F1}/{text.rectTransform.rect.width:F1}x{text.rectTransform.rect.height:F1}";
                // Each listed text must be a `LocalizedUiText`, because the cast is unchecked and
                // any other `Text` throws.
                LocalizedUiText localized = (LocalizedUiText)text;
                string value = localized.RenderedText;
                // Korean is the source language, so Hangul is reported as a problem in every other
                // language.
                localizedFontClear &= GameLocalization.Current == GameLanguage.Korean ||
                    !GameLocalization.HasHangul(value);
                // Asks the font to load these characters at this size and style before checking
                // coverage, so glyphs from a dynamic font are present when `HasCharacter` runs.
                text.font.RequestCharactersInTexture(value, text.fontSize, text.fontStyle);
                // Control and whitespace characters have no visible glyph, so they are not
                // checked.
                foreach (char character in value)
                    if (!char.IsControl(character) && !char.IsWhiteSpace(character) && !text.font.HasCharacter(character))
                        glyphsRendered = false;
                // Also requires the generator to report one visible character per UTF-16 unit of
                // the rendered text. Text that was clipped, or that contains characters which
                // render nothing, fails this even if the font has the glyphs.
                glyphsRendered &= localized.cachedTextGenerator.characterCountVisible == value.Length;
                // Example: size 18 on a 0.8 scale factor with unit local scales gives 14.4, which
                // passes. Size 16 gives 12.8, which fails the 13.9 floor.
                physicalHeightReadable &= text.fontSize * physicalScale *
                    text.rectTransform.localScale.x >= 13.9f;
            }
            // Compares the panel's index among its own siblings with the last child index of
            // `safeRoot`, so the result only means "drawn on top" when the panel is a direct child
            // of `safeRoot`.
            topmost = recoveryTransitionPanel.GetSiblingIndex() == safeRoot.childCount - 1;
            // When opacity is not required, a fading overlay still counts as presented.
            presented = !requireOpaque || recoveryTransitionCanvas.alpha >= 0.99f;
            diagnostic = $"framed={framed} fits={fits} localized={localizedFontClear} glyphs={glyphsRendered} readable={physicalHeightReadable} topmost={topmost} alpha={recoveryTransitionCanvas.alpha:F2} requireOpaque={requireOpaque} opaque={presented} overflow='{overflow}'";
            return RecoveryTransitionVisible && framed && fits && localizedFontClear &&
                glyphsRendered && physicalHeightReadable && topmost && presented;
        }

        /// <summary>
        /// The compact completion state needs the glyph frame hidden, the overlay to neither block
        /// raycasts nor take input, no backdrop, no overlap with the world UI connection notice,
        /// and a small footprint. For example, a 400×200 panel on a 1920×1080 safe area covers
        /// about 3.9%, under the 8% limit. `Mathf.Max` keeps the division defined when the safe
        /// area is empty.
        /// </summary>
        public bool DevelopmentRecoveryCompactReady =>
            recoveryCompletePanel != null && recoveryCompletePanel.gameObject.activeInHierarchy &&
            !recoveryGlyphOuter.parent.gameObject.activeSelf &&
            !recoveryTransitionCanvas.blocksRaycasts && !recoveryTransitionCanvas.interactable &&
            !recoveryTransitionBackdrop.enabled && FindFirstObjectByType<AscentWorldUi>()
                .DevelopmentConnectionNoticeOverlaps(recoveryCompletePanel) == 0 &&
            (recoveryCompletePanel.rect.width * recoveryCompletePanel.rect.height) /
                Mathf.Max(1f, safeRoot.rect.width * safeRoot.rect.height) < 0.08f;

        /// <summary>
        /// Passes only when the displayed stage and sequence match the request and were written on
        /// this same frame, and the title, caption and detail texts equal what the session and
        /// `RecoveryStageCaption` produce now. A presentation left over from an earlier frame
        /// fails.
        /// </summary>
        public bool DevelopmentRecoveryPresentationMatches(
            HostRecoveryTransitionStage stage,
            int sequence,
            out string diagnostic)
        {
            diagnostic =
                $"displayed={recoveryDisplayedStage}/{recoveryDisplayedSequence} frame={recoveryDisplayedFrame}/{Time.frameCount} title='{recoveryTransitionTitleText?.text}' caption='{recoveryTransitionStageText?.text}'";
            return RecoveryTransitionVisible && networkSession != null && recoveryDisplayedStage == stage &&
                recoveryDisplayedSequence == sequence && recoveryDisplayedFrame == Time.frameCount &&
                recoveryTransitionTitleText.text == networkSession.RecoveryTransitionTitle &&
                recoveryTransitionStageText.text == RecoveryStageCaption(stage) &&
                recoveryTransitionDetailText.text == networkSession.RecoveryTransitionDetail;
        }

        /// <summary>
        /// Compares the rendered mesh width of the active progress image with its fill amount. For
        /// example, a 150-wide mesh on a 300-wide rect gives a ratio of 0.5, which matches a fill
        /// of 0.5 within 0.005. No mesh yet means ratio 0 and failure.
        /// </summary>
        public bool DevelopmentRecoveryProgressMeshMatches(out float ratio)
        {
            // The rebuild makes the mesh reflect the current fill before it is read.
            Canvas.ForceUpdateCanvases();
            Image image = recoveryCompletePanel.gameObject.activeInHierarchy
                ? recoveryCompleteProgress
                : recoveryTransitionProgressFill;
            Mesh mesh = image.canvasRenderer.GetMesh();
            if (mesh == null)
            {
                ratio = 0f;
                return false;
            }
            ratio = mesh.bounds.size.x / Mathf.Max(1f, image.rectTransform.rect.width);
            return Mathf.Abs(ratio - image.fillAmount) < 0.005f;
        }

        public bool ControllerConnectionNoticeVisible =>
            controllerConnectionPanel != null && controllerConnectionPanel.gameObject.activeInHierarchy;
        public string ControllerConnectionNoticeTitle => controllerConnectionTitleText?.text ?? string.Empty;
        public int ControllerDisconnectPresentations { get; private set; }
        public int ControllerReconnectPresentations { get; private set; }
        public bool ControllerDisconnectPausedGame { get; private set; }
        /// <summary>
        /// Uses `activeSelf`, so each combat element must itself be switched off while the boss
        /// cinematic plays; a hidden parent alone would not count.
        /// </summary>
        public bool BossFinisherCombatChromeHidden =>
            game != null && game.IsBossCinematicPlaying &&
            statusPanel != null && !statusPanel.gameObject.activeSelf &&
            mobileRoot != null && !mobileRoot.gameObject.activeSelf &&
            pauseButton != null && !pauseButton.gameObject.activeSelf &&
            settingsButton != null && !settingsButton.gameObject.activeSelf &&
            partyPanel != null && !partyPanel.gameObject.activeSelf && networkPanel != null && !networkPanel.gameObject.activeSelf;

        public bool MobileSpecialistRelicVoteVisible => specialistRelicVoteRoot != null && specialistRelicVoteRoot.gameObject.activeSelf;

        public bool MobileSpecialistRelicVoteFramed
        {
            get
            {
                if (!MobileSpecialistRelicVoteVisible || safeRoot == null) return false;
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, specialistRelicVoteRoot);
                return safeRoot.rect.Contains(bounds.min) && safeRoot.rect.Contains(bounds.max);
            }
        }

        /// <summary>
        /// Indexes `specialistRelicVoteTexts` with the button count, so the text array must be at
        /// least as long as the button array. A card fails if it is missing, inactive, or has text
        /// taller than its rect plus 1.
        /// </summary>
        public bool MobileSpecialistRelicVoteCardsReady
        {
            get
            {
                if (!MobileSpecialistRelicVoteVisible) return false;
                for (int index = 0; index < specialistRelicVoteButtons.Length; index++)
                    if (specialistRelicVoteButtons[index] == null || !specialistRelicVoteButtons[index].gameObject.activeInHierarchy ||
                        specialistRelicVoteTexts[index] == null ||
                        specialistRelicVoteTexts[index].preferredHeight > specialistRelicVoteTexts[index].rectTransform.rect.height + 1f)
                        return false;
                return true;
            }
        }

        public bool MobileSpecialistRelicVoteKoreanReady
        {
            get
            {
                // With no active expedition state, the default vote is used; its `Active` flag is
                // false unless its default value says otherwise, so the check then fails.
                NetworkSpecialistRelicVoteState vote =
                    NetworkExpeditionState.Active?.SpecialistRelicVote ?? default;
                if (!MobileSpecialistRelicVoteVisible || !vote.Active ||
                    specialistRelicVoteTitle == null ||
                    !specialistRelicVoteTitle.text.StartsWith("파티 강화 선택 · ", StringComparison.Ordinal))
                    return false;
                // Each card text must contain the Korean name of the offer at the same index. A
                // null text yields null from `?.`, and `!= true` turns that into a failure.
                for (int index = 0; index < specialistRelicVoteTexts.Length; index++)
                    if (specialistRelicVoteTexts[index]?.text.Contains(BlessingCatalog.KoreanVoteName(vote.Offer(index))) != true)
                        return false;
                return true;
            }
        }

        /// <summary>
        /// Compares every pair of vote cards once, in `safeRoot` space, and fails on the first
        /// overlapping pair. With three cards that is three comparisons.
        /// </summary>
        public bool MobileSpecialistRelicVoteCardsOverlapFree
        {
            get
            {
                if (!MobileSpecialistRelicVoteVisible || safeRoot == null) return false;
                for (int index = 0; index < specialistRelicVoteButtons.Length; index++)
                    for (int other = index + 1; other < specialistRelicVoteButtons.Length; other++)
                    {
                        Bounds a = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, specialistRelicVoteButtons[index].transform);
                        Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, specialistRelicVoteButtons[other].transform);
                        Rect left = new Rect(a.min.x, a.min.y, a.size.x, a.size.y);
                        Rect right = new Rect(b.min.x, b.min.y, b.size.x, b.size.y);
                        if (left.Overlaps(right)) return false;
                    }
                return true;
            }
        }

        public int PartyBoonHudMask { get; private set; }
        public int PartyBoonHudObservedMask { get; private set; }
        public bool PartyBoonHudFramingObserved { get; private set; }
        public bool PartyBoonHudOverlapFreeObserved { get; private set; }
        public bool PartyBoonHudLocalBuildMatchObserved { get; private set; }
        /// <summary>
        /// Chips are read by fixed index (vital, rift, wind), so `partyBoonTexts` needs at least
        /// three entries.
        /// </summary>
        public string PartyBoonHudVitalLabel => partyBoonTexts[0]?.text ?? string.Empty;
        public string PartyBoonHudRiftLabel => partyBoonTexts[1]?.text ?? string.Empty;
        public string PartyBoonHudWindLabel => partyBoonTexts[2]?.text ?? string.Empty;
        public bool PartyBoonHudVisible => partyBoonStrip != null && partyBoonStrip.gameObject.activeInHierarchy;

        public bool PartyBoonHudFramed
        {
            get
            {
                if (!PartyBoonHudVisible || safeRoot == null) return false;
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, partyBoonStrip);
                return safeRoot.rect.Contains(bounds.min) && safeRoot.rect.Contains(bounds.max);
            }
        }

        /// <summary>
        /// Pairs where either chip is switched off are skipped, so hidden chips may overlap without
        /// failing the check.
        /// </summary>
        public bool PartyBoonHudChipsOverlapFree
        {
            get
            {
                if (!PartyBoonHudVisible || safeRoot == null) return false;
                for (int left = 0; left < partyBoonChips.Length; left++)
                    for (int right = left + 1; right < partyBoonChips.Length; right++)
                    {
                        if (!partyBoonChips[left].gameObject.activeSelf ||
                            !partyBoonChips[right].gameObject.activeSelf)
                            continue;
                        Bounds a = RectTransformUtility.CalculateRelativeRectTransformBounds(
                            safeRoot, partyBoonChips[left]);
                        Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(
                            safeRoot, partyBoonChips[right]);
                        Rect leftRect = new Rect(a.min.x, a.min.y, a.size.x, a.size.y);
                        Rect rightRect = new Rect(b.min.x, b.min.y, b.size.x, b.size.y);
                        if (leftRect.Overlaps(rightRect)) return false;
                    }
                return true;
            }
        }

        /// <summary>
        /// Only the first spawned player owned by this client decides the result. When there is no
        /// such player, the HUD is taken as matching only when the expected party-boon code is 0.
        /// </summary>
        public bool PartyBoonHudMatchesLocalBuild
        {
            get
            {
                uint expected = NetworkExpeditionState.Active?.SpecialistPartyBoonCode ?? 0u;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player == null || !player.IsSpawned || !player.IsOwner) continue;
                    return PartyBoonStacksMatch(player.BuildCode, expected);
                }
                return expected == 0u;
            }
        }

        public uint PartyBoonHudOwnedBuildCode
        {
            get
            {
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned && player.IsOwner) return player.BuildCode;
                // `uint.MaxValue` is returned when no spawned player is owned locally.
                return uint.MaxValue;
            }
        }

        public string PartyBoonHudLayoutDiagnostic
        {
            get
            {
                // The chip loop lists every chip, hidden ones included, so the string also shows
                // where inactive chips sit.
                if (partyBoonStrip == null || safeRoot == null) return "unavailable";
                Bounds strip = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyBoonStrip);
                string value = $"safe:{safeRoot.rect.width:0}x{safeRoot.rect.height:0} strip:{strip.min.x:0},{strip.min.y:0}-{strip.max.x:0},{strip.max.y:0}";
                for (int index = 0; index < partyBoonChips.Length; index++)
                {
                    Bounds chip = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, partyBoonChips[index]);
                    value += $" c{index}:{chip.min.x:0}-{chip.max.x:0}";
                }
                return value;
            }
        }

        public bool ResultRewardPresentationReady =>
            resultPanel != null && resultRewardCard != null && resultMasteryCard != null &&
            resultMasteryFill != null && resultRewardText != null && resultMasteryText != null &&
            resultRecordText != null;

        public bool ResultRewardPresentationVisible =>
            ResultRewardPresentationReady && resultPanel.gameObject.activeInHierarchy &&
            resultRewardCanvas.alpha > 0.95f && resultMasteryCanvas.alpha > 0.95f;
        /// <summary>
        /// Falls back to `Bram` when no victory stage exists.
        /// </summary>
        public HeroRoleId ResultMvpRole => resultVictoryStage != null
            ? resultVictoryStage.MvpRole : HeroRoleId.Bram;
        /// <summary>
        /// The stage must report the participant count, mask and cosmetic signature this UI
        /// recorded as expected, so a stage showing a different party fails.
        /// </summary>
        public bool ResultPartySessionReady =>
            resultVictoryStage != null &&
            resultVictoryStage.PartyIdentityReady &&
            resultVictoryStage.ParticipantCount == expectedResultParticipantCount &&
            resultVictoryStage.ParticipantMask == expectedResultParticipantMask &&
            resultVictoryStage.CosmeticSignature == expectedResultCosmeticSignature;
        /// <summary>
        /// The selected member index must be in range, and the contribution text must contain all
        /// four Korean category words.
        /// </summary>
        public bool ResultDetailPresentationReady =>
            resultPartyMembers != null && selectedResultMember >= 0 &&
            selectedResultMember < resultPartyMembers.Length &&
            resultContributionText != null && resultContributionText.text.Contains("메달") &&
            resultContributionText.text.Contains("피해") && resultContributionText.text.Contains("방어") &&
            resultContributionText.text.Contains("제어");

        public string ResultContinueLabel => resultRestartText?.text ?? string.Empty;
        public string ResultRematchConfigLabel => resultRematchConfigText?.text ?? string.Empty;
        public string ResultRematchRosterLabel => resultRematchSeedText?.text ?? string.Empty;
        public int ResultReconnectStageMembers => resultVictoryStage?.ReconnectStatusCount ?? 0;
        public int ResultMissingStageMembers => resultVictoryStage?.MissingStatusCount ?? 0;
        /// <summary>
        /// Reading this property refreshes the result party state first, so it has side effects.
        /// </summary>
        public int ResultLateReturnStageMembers
        {
            get
            {
                RefreshResultPartyState();
                return resultVictoryStage?.LateReturnStatusCount ?? 0;
            }
        }
        public bool ResultPartyPresentationReady =>
            resultPanel != null && resultPanel.gameObject.activeInHierarchy &&
            resultVictoryStage != null && resultVictoryStage.PresentationReady &&
            ResultPartySessionReady && ResultDetailPresentationReady &&
            resultVictoryStage.PortraitPosesReady;
        public int DevelopmentResultDetailSelections => resultDetailSelections;

        /// <summary>
        /// Acts only while the result panel is active, so calling it at other times does nothing.
        /// </summary>
        public void DevelopmentContinueResult()
        {
            if (resultPanel.gameObject.activeInHierarchy)
                restartButton.onClick.Invoke();
        }

        public bool DevelopmentResultPanelHidden =>
            resultPanel != null && !resultPanel.gameObject.activeInHierarchy &&
            resultBackdrop != null && !resultBackdrop.gameObject.activeInHierarchy;

        /// <summary>
        /// Defeat is ready only with exactly three participants, all downed.
        /// </summary>
        public bool DevelopmentDefeatStageReady =>
            resultVictoryStage != null && resultVictoryStage.DefeatPresentationReady &&
            resultVictoryStage.DownedParticipantCount == resultVictoryStage.ParticipantCount &&
            resultVictoryStage.ParticipantCount == 3;

        public bool DevelopmentRallySummaryKoreanReady =>
            DevelopmentResultPanelHidden && statusPanel.gameObject.activeInHierarchy &&
            waveText.text.Contains("명령 집결") && DevelopmentCombatKoreanGlyphsReady() &&
            DevelopmentCombatStatusTextFits(out _);

        /// <summary>
        /// Moves selection forward and wraps around. With three members and member 2 selected, the
        /// next index is (2 + 1) % 3 = 0. `resultMemberButtons` must have an entry for every member
        /// index.
        /// </summary>
        public void DevelopmentSelectNextResultMember()
        {
            if (resultPartyMembers == null || resultPartyMembers.Length <= 1) return;
            Button next = resultMemberButtons[
                (selectedResultMember + 1) % resultPartyMembers.Length];
            // Selecting the button before invoking its click keeps the event system's selection in
            // step with the newly shown member.
            EventSystem.current?.SetSelectedGameObject(next.gameObject);
            next.onClick.Invoke();
        }

        /// <summary>
        /// Swaps in long stress-test names and keeps every member's role, cosmetic, status and
        /// contribution figures. Names cycle by index, so a fourth member gets the first name
        /// again. Does nothing unless the run is complete and members exist.
        /// </summary>
        public void DevelopmentUseLongResultNamesForReview()
        {
            if (resultPartyMembers == null || resultPartyMembers.Length == 0 || !game.IsRunComplete) return;
            string[] names =
            {
                "가나다라마바사아자차카타파하긴이름",
                "WWWWWWWWWWWWWWWWWW",
                "ÁÁÁÁÁÁÁÁ"
            };
            ResultPartyMemberSnapshot[] members = new ResultPartyMemberSnapshot[resultPartyMembers.Length];
            for (int index = 0; index < members.Length; index++)
            {
                ResultPartyMemberSnapshot original = resultPartyMembers[index];
                members[index] = new ResultPartyMemberSnapshot(
                    original.Role, original.Cosmetic, names[index % names.Length],
                    original.IsDowned, original.IsParticipant, original.ParticipantId,
                    original.Damage, original.Defense, original.Control);
            }
            ApplyResultPartyMembers(members);
            // Re-applies the status layout using the game's current contribution MVP, so the long
            // names are laid out the way real ones would be.
            UpdateResultPartyStatuses(game.ContributionMvp);
        }

        /// <summary>
        /// Checks the result screen in one short-circuit chain: card visibility, title and reward
        /// text, hidden combat HUD, fonts, viewport and prompt spacing, stage lighting and poses,
        /// and text fit. It then confirms that both outcome titles fit with very large reward
        /// numbers.
        /// </summary>
        public bool DevelopmentResultKoreanReady()
        {
            return ResultRewardPresentationVisible &&
                resultTitleText.text == CombatHudText.ResultTitle(game.IsRunComplete) &&
                !statusPanel.gameObject.activeInHierarchy && !mobileRoot.gameObject.activeInHierarchy &&
                !partyPanel.gameObject.activeInHierarchy && resultRewardText.font == AscentUiFonts.Emphasis &&
                resultContributionText.font == AscentUiFonts.Emphasis &&
                resultRewardText.fontStyle == FontStyle.Normal &&
                resultContributionText.fontStyle == FontStyle.Normal &&
                Array.TrueForAll(resultMemberButtonTexts, text => text.fontSize >= 14 &&
                    text.fontStyle == FontStyle.Normal) &&
                DevelopmentResultViewportSeparated() && DevelopmentResultPromptClearance() &&
                DevelopmentResultBackdropReady() &&
                resultVictoryStage.DevelopmentMemberLightingReady &&
                resultVictoryStage.DevelopmentPedestalAppearanceReady &&
                resultVictoryStage.DevelopmentGroundContactReady && resultVictoryStage.PortraitPosesReady &&
                resultRewardText.text == CombatHudText.ResultReward(
                    game.IsRunComplete, game.MetaReward.RunShards,
                    game.MetaReward.RelicShards, game.MetaReward.NewVault) &&
                MobileTextFits(resultTitleText) && MobileTextFits(resultRewardText) &&
                MobileTextFits(resultMasteryText) && DevelopmentResultDetailsKoreanReady() && Array.TrueForAll(new[] { false, true }, complete =>
                {
                    // Writes the worst-case strings into the live texts only for the fit check,
                    // and the `finally` restores the originals even if measuring throws.
                    string title = resultTitleText.text, reward = resultRewardText.text;
                    try
                    {
                        resultTitleText.text = CombatHudText.ResultTitle(complete);
                        resultRewardText.text = CombatHudText.ResultReward(
                            complete, 999999, 999999, 999999999);
                        return MobileTextFits(resultTitleText) && MobileTextFits(resultRewardText);
                    }
                    finally
                    {
                        resultTitleText.text = title;
                        resultRewardText.text = reward;
                    }
                });
        }

        /// <summary>
        /// Uses the world corners of the viewport and the cards. Index 0 is bottom-left and index 1
        /// is top-left. Every active card's top edge must sit at least 2 units below the viewport's
        /// bottom edge. For example, a bottom of 300 with a card top of 297 leaves a gap of 3 and
        /// passes, while a card top of 299 fails.
        /// </summary>
        bool DevelopmentResultViewportSeparated()
        {
            if (resultVictoryViewport == null || resultVictoryStage == null ||
                !resultVictoryStage.DevelopmentPedestalsInFrame) return false;
            Vector3[] corners = new Vector3[4];
            resultVictoryViewport.GetWorldCorners(corners);
            float pedestalBottom = corners[0].y;
            foreach (Button button in resultMemberButtons)
            {
                // Hidden member cards are ignored, so a smaller party leaves unused slots out of
                // the check.
                if (!button.gameObject.activeInHierarchy) continue;
                button.GetComponent<RectTransform>().GetWorldCorners(corners);
                if (pedestalBottom - corners[1].y < 2f)
                {
                    Debug.Log($"[ResultViewport] card overlap={button.name} gap={pedestalBottom - corners[1].y}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing or inactive selection prompt cannot collide with anything, so it passes.
        /// Otherwise the result panel's bottom edge must be at least 8 world units above the
        /// prompt's top edge. For example, 120 over 110 leaves 10 and passes.
        /// </summary>
        bool DevelopmentResultPromptClearance()
        {
            if (menuSelectionPromptRoot == null || !menuSelectionPromptRoot.gameObject.activeInHierarchy)
            {
                Debug.Log("[ResultPromptClearance] promptInactive=" + (menuSelectionPromptRoot == null || !menuSelectionPromptRoot.gameObject.activeInHierarchy) +
                    " selected=" + EventSystem.current?.currentSelectedGameObject?.name);
                return true;
            }
            Vector3[] corners = new Vector3[4];
            resultPanel.GetWorldCorners(corners);
            float panelBottom = corners[0].y;
            menuSelectionPromptRoot.GetWorldCorners(corners);
            float promptTop = corners[1].y;
            float clearance = panelBottom - promptTop;
            Debug.Log($"[ResultPromptClearance] resultBottom={panelBottom:0.0} promptTop={promptTop:0.0} gap={clearance:0.0} selected={EventSystem.current?.currentSelectedGameObject?.name}");
            if (clearance < 8f) return false;
            return true;
        }
    }
}
