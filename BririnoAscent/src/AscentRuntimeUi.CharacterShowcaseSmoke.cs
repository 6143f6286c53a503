/*
 * Runs three automated checks of the character showcase, each ending the app with an exit code or
 * handing off to the preview stage. The main smoke opens the showcase and walks the selection
 * prompts, every role and cosmetic, the three-hero lineup, the launch confirmation for each role,
 * and one committed launch into the hero intro. Each check folds into a boolean or a bitmask, and
 * event counters are compared as deltas from snapshots taken before each phase. The result is
 * logged and mapped to exit code 0 or 11. The other two coroutines cover window resizing and
 * pixel-density captures for each role and for the lineup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// The first frame is yielded before opening the showcase, and another after, so the UI
        /// exists and has laid out before anything is read. The command-line flag switches on a
        /// 960×540 windowed pass that checks the compact layout and writes a screenshot under a
        /// different name.
        /// </summary>
        private System.Collections.IEnumerator RunCharacterShowcaseSmoke()
        {
            yield return null;
            OpenShowcase();
            yield return null;
            bool compactSelectionCapture = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentShowcaseCompactSelectionCapture") >= 0;
            int originalWidth = Screen.width;
            int originalHeight = Screen.height;
            FullScreenMode originalMode = Screen.fullScreenMode;
            if (compactSelectionCapture)
            {
                // After the resize it waits 0.75 s of real time so the new resolution can take
                // effect, then reapplies the safe area so panels are laid out for the new size
                // before anything is measured.
                Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.75f);
                ApplySafeArea();
            }
            // Each named control must map to its exact expected Korean label. This flag then
            // collects every later selection-prompt check through &=, so one mismatch anywhere
            // fails the run.
            bool selectionLabelsReady = MenuSelectionLabel("Lumi Showcase") == "루미 캐릭터" &&
                MenuSelectionLabel("Bram Lineup Select") == "브람 선택" &&
                MenuSelectionLabel("Eclipse Showcase") == "월식 외형 미리보기" &&
                MenuSelectionLabel("Showcase Attack") == "공격 동작" &&
                MenuSelectionLabel("Rotate Right") == "오른쪽 회전" &&
                MenuSelectionLabel("Start Selected Hero") == "선택한 캐릭터로 원정 시작";
            // Selecting the start button should rewrite the shared prompt. Waiting for end of
            // frame lets that update and the layout finish before the prompt text and fit are
            // read.
            EventSystem.current?.SetSelectedGameObject(showcaseStartButton.gameObject);
            yield return new WaitForEndOfFrame();
            // Because && binds tighter than ||, the 960×540 resolution test only applies in
            // compact mode; the normal pass skips it.
            selectionLabelsReady &= menuSelectionPromptRoot.gameObject.activeInHierarchy &&
                menuSelectionPrompt.text.Contains("선택한 캐릭터로 원정 시작") &&
                MobileTextFits(menuSelectionPrompt) &&
                (!compactSelectionCapture || Screen.width == 960 && Screen.height == 540);
            if (compactSelectionCapture)
            {
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. So [0].y
                // is the bottom edge, [1].y the top, [0].x the left and [2].x the right. The panel
                // must sit at 1.35 scale, keep a 12-pixel margin from the screen edges, and have
                // its bottom more than 12 above the prompt's top.
                Vector3[] showcaseCorners = new Vector3[4];
                Vector3[] promptCorners = new Vector3[4];
                showcasePanel.GetWorldCorners(showcaseCorners);
                menuSelectionPromptRoot.GetWorldCorners(promptCorners);
                selectionLabelsReady &= Mathf.Abs(showcasePanel.localScale.x - 1.35f) < 0.001f &&
                    showcaseCorners[0].y > promptCorners[1].y + 12f &&
                    showcaseCorners[1].y <= Screen.height - 12f &&
                    showcaseCorners[0].x >= 12f && showcaseCorners[2].x <= Screen.width - 12f &&
                    MobileTextFits(showcaseRoleText) && MobileTextFits(showcaseControlHintText) &&
                    MobileTextFits(showcaseLineupText) && MobileTextFits(showcaseConfirmationText);
            }
            // CreateDirectory does nothing if the folder already exists. The capture is written at
            // end of frame, so the following yield lets it finish before the selection changes.
            Directory.CreateDirectory(DevelopmentStorageScope.PersistentPath);
            ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath,
                compactSelectionCapture ? "showcase-korean-selection-960.png" : "showcase-korean-selection.png"));
            yield return new WaitForEndOfFrame();
            // Moving selection to the lineup button must change the prompt. Turning the lineup on
            // must then flip that button's action label, and the prompt with it, before the lineup
            // is switched off again.
            EventSystem.current?.SetSelectedGameObject(showcaseLineupButton.gameObject);
            yield return new WaitForEndOfFrame();
            selectionLabelsReady &= menuSelectionPrompt.text.Contains("함께 보기");
            SetShowcaseLineup(true);
            yield return new WaitForEndOfFrame();
            selectionLabelsReady &= SelectedActionLabel(showcaseLineupButton) == "한 명 보기" && menuSelectionPrompt.text.Contains("한 명 보기");
            SetShowcaseLineup(false);
            if (compactSelectionCapture)
            {
                // The original resolution and mode are restored, with the same wait and safe-area
                // pass, so the remaining checks run at the normal window size.
                Screen.SetResolution(originalWidth, originalHeight, originalMode);
                yield return new WaitForSecondsRealtime(0.75f);
                ApplySafeArea();
            }
            // The masks gain one bit per id actually observed on the preview stage. The flags
            // start true and are ANDed per role. minimumZoomRange starts at 99 so the first Min
            // takes the real measured range.
            int roleMask = 0;
            int cosmeticMask = 0;
            bool cosmeticBindings = true;
            bool modelsVisible = true;
            bool socketContracts = true;
            bool bramArmCoverReady = true;
            bool framingReady = true;
            float minimumZoomRange = 99f;
            System.Text.StringBuilder framingDiagnostics = new System.Text.StringBuilder();
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All)
            {
                SelectShowcaseRole(role.Id);
                yield return null;
                // The bit comes from the stage's reported role, not from role.Id, so the mask only
                // reaches 7 if the stage really followed each selection.
                roleMask |= 1 << (int)heroPreviewStage.ShowcaseRole;
                modelsVisible &= heroPreviewStage.ShowcaseModelVisible;
                if (role.Id == HeroRoleId.Bram)
                    bramArmCoverReady &= heroPreviewStage.ShowcaseBramUpperArmCoverReady &&
                        heroPreviewStage.ShowcaseBramUpperArmCoverCount == 2 &&
                        heroPreviewStage.ShowcaseBramUpperArmCoverLodRegistrations >= 4;
                // Every cosmetic is tried on every role. The stage must report that cosmetic with
                // its model still visible, and the cosmetic's text, indexed by cosmetic id, must
                // start with its Korean name under ordinal comparison.
                foreach (IxdetraCosmeticDefinition cosmetic in IxdetraCosmeticCatalog.All)
                {
                    SelectShowcaseCosmetic(cosmetic.Id);
                    yield return null;
                    cosmeticMask |= 1 << (int)heroPreviewStage.ShowcaseCosmetic;
                    cosmeticBindings &= heroPreviewStage.ShowcaseCosmetic == cosmetic.Id && heroPreviewStage.ShowcaseModelVisible &&
                        showcaseCosmeticTexts[(int)cosmetic.Id].text.StartsWith(IxdetraCosmeticCatalog.KoreanName(cosmetic.Id),
                            StringComparison.Ordinal);
                }
                // A role with no prefab, or a prefab without a CharacterModelProfile, leaves
                // profile null and fails socketContracts.
                CharacterModelProfile profile = role.CharacterModelPrefab != null ?
                    role.CharacterModelPrefab.GetComponent<CharacterModelProfile>() : null;
                socketContracts &= profile != null && profile.ProductionAttachmentContractReady;
                // Zooming by −0.32 and then +0.64 gives two camera distances. Their difference is
                // the usable zoom range, and the smallest range across roles must reach 0.9 m in
                // the final check. For example, 3.1 and 2.0 give 1.1.
                heroPreviewStage.ZoomShowcase(-0.32f);
                float farDistance = heroPreviewStage.ShowcaseCameraDistance;
                heroPreviewStage.ZoomShowcase(0.64f);
                float nearDistance = heroPreviewStage.ShowcaseCameraDistance;
                minimumZoomRange = Mathf.Min(minimumZoomRange, farDistance - nearDistance);
                heroPreviewStage.ResetShowcaseView();
                framingReady &= heroPreviewStage.ShowcaseFramingReady;
                // Diagnostics are collected as comma-separated "name:diagnostic" pairs for the log
                // line.
                if (framingDiagnostics.Length > 0) framingDiagnostics.Append(',');
                framingDiagnostics.Append(role.DisplayName + ":" + heroPreviewStage.ShowcaseFramingDiagnostic);
                // One rotation plus attack, dash and skill per role, spaced 0.08 s apart. The
                // final check wants at least three rotations and nine actions and authored
                // triggers across the roles.
                heroPreviewStage.RotateShowcase(35f);
                heroPreviewStage.PlayShowcaseAttack();
                yield return new WaitForSecondsRealtime(0.08f);
                heroPreviewStage.PlayShowcaseDash();
                yield return new WaitForSecondsRealtime(0.08f);
                heroPreviewStage.PlayShowcaseSkill();
                yield return new WaitForSecondsRealtime(0.08f);
            }
            // The gamepad probe runs after the role loop and before the lineup, while the
            // single-hero showcase is still active.
            bool gamepadControls = ProbeShowcaseGamepadControls();
            SetShowcaseLineup(true);
            yield return null;
            int lineupSelectionMask = 0;
            bool lineupSelectionBound = true;
            int lineupSelectionSignalsBefore = CombatFeedback.LineupSelectionSignalsPlayed;
            int lineupSelectionHapticsBefore = CombatFeedback.LineupSelectionHapticRequests;
            int lineupSelectionDispatchesBefore = CombatFeedback.LineupSelectionHapticsDispatched;
            // Each lineup button is clicked through its onClick, then 0.18 s passes for highlight,
            // depth, pose and effect to settle. The index is cast to HeroRoleId, so button order
            // must match the enum order.
            for (int index = 0; index < showcaseLineupRoleButtons.Length; index++)
            {
                showcaseLineupRoleButtons[index].onClick.Invoke();
                yield return new WaitForSecondsRealtime(0.18f);
                HeroRoleId role = (HeroRoleId)index;
                // Reading the showcaseRole field confirms the click reached the selection logic.
                // The lineup role text must also show the selected marker.
                lineupSelectionMask |= 1 << (int)showcaseRole;
                lineupSelectionBound &= showcaseRole == role && heroPreviewStage.LineupSelectedRole == role &&
                    heroPreviewStage.ShowcaseLineupVisible && heroPreviewStage.LineupSelectionHighlightReady &&
                    heroPreviewStage.LineupSelectionDepthReady && heroPreviewStage.LineupRolePoseReady &&
                    heroPreviewStage.LineupSelectionEffectReady && CombatFeedback.LastLineupSelectionRole == role &&
                    showcaseLineupRoleTexts[index].text.Contains("선택됨");
            }
            // Within the lineup, each cosmetic must show up as exactly its own single bit in
            // LineupCosmeticMask, while the OR across all cosmetics must reach 7.
            int lineupRoleMask = heroPreviewStage.LineupRoleMask;
            int lineupCosmeticCoverage = 0;
            bool lineupCosmeticsBound = true;
            foreach (IxdetraCosmeticDefinition cosmetic in IxdetraCosmeticCatalog.All)
            {
                SelectShowcaseCosmetic(cosmetic.Id);
                yield return null;
                lineupCosmeticCoverage |= heroPreviewStage.LineupCosmeticMask;
                lineupCosmeticsBound &= heroPreviewStage.LineupCosmeticMask == 1 << (int)cosmetic.Id;
            }
            // The lineup gets the same −0.32/+0.64 zoom probe, but only needs a 0.65 m range
            // rather than 0.9 m.
            heroPreviewStage.ZoomShowcase(-0.32f);
            float lineupFarDistance = heroPreviewStage.ShowcaseCameraDistance;
            heroPreviewStage.ZoomShowcase(0.64f);
            float lineupNearDistance = heroPreviewStage.ShowcaseCameraDistance;
            heroPreviewStage.ResetShowcaseView();
            heroPreviewStage.RotateShowcase(12f);
            heroPreviewStage.PlayShowcaseSkill();
            yield return new WaitForSecondsRealtime(0.08f);
            // The three clicks must produce exactly three selection signals and haptic requests.
            // Dispatched haptics must be three when haptics are enabled and zero otherwise. Masks
            // are tested with & 7, so bits above the three roles are ignored.
            bool lineupSensoryReady = CombatFeedback.LineupSelectionSignalsPlayed - lineupSelectionSignalsBefore == 3 &&
                CombatFeedback.LineupSelectionHapticRequests - lineupSelectionHapticsBefore == 3 &&
                CombatFeedback.LineupSelectionHapticsDispatched - lineupSelectionDispatchesBefore ==
                    (CombatFeedback.HapticsEnabled ? 3 : 0) &&
                (CombatFeedback.LineupSelectionRoleMask & 7) == 7 && CombatFeedback.LineupSelectionPrewarmRequests >= 1 &&
                (CombatFeedback.LineupSelectionPrewarmedCueMask & 7) == 7;
            // A value of 7 in every mask means bits 0, 1 and 2 are all set. Together with a model
            // count of 3, this requires all three lineup heroes to be present and selected.
            bool lineupReady = heroPreviewStage.ShowcaseLineupVisible && heroPreviewStage.LineupModelCount == 3 && lineupRoleMask == 7 &&
                lineupSelectionMask == 7 && lineupSelectionBound && lineupSensoryReady &&
                heroPreviewStage.LineupSelectionDepthRoleMask == 7 && CharacterVisual.LineupSelectionPoseRoleMask == 7 &&
                CharacterVisual.LineupCompanionIdleRoleMask == 7 &&
                heroPreviewStage.LineupSelectionEffectRoleMask == 7 && heroPreviewStage.LineupSelectionEffectPeakScale >= 0.9f &&
                ShowcaseLineupSelectionLayoutReady && ShowcaseLineupDragForwardersReady && lineupCosmeticCoverage == 7 &&
                lineupCosmeticsBound && heroPreviewStage.LineupLightingReady && heroPreviewStage.LineupEquipmentReady &&
                heroPreviewStage.LineupScreenOrderReady && heroPreviewStage.LineupFramingReady &&
                lineupFarDistance - lineupNearDistance >= 0.65f;
            // The framing diagnostic is read before the lineup is switched off, while it still
            // describes the lineup view.
            string lineupFraming = heroPreviewStage.LineupFramingDiagnostic;
            SetShowcaseLineup(false);
            int confirmationRoleMask = 0;
            int launchFramingRoleMask = 0;
            bool confirmationBound = true;
            // Counters are snapshotted here so the confirmation phase can be judged by deltas,
            // independent of earlier activity.
            int confirmationPresentationsBefore = ShowcaseConfirmationPresentations;
            int confirmationCompletionsBefore = ShowcaseConfirmationCompletions;
            int confirmationSkipsBefore = ShowcaseConfirmationSkipRequests;
            int launchSignalsBefore = CombatFeedback.HeroLaunchSignalsPlayed;
            int launchHapticsBefore = CombatFeedback.HeroLaunchHapticRequests;
            int launchEffectsBefore = heroPreviewStage.ShowcaseLaunchEffectsPlayed;
            int launchEffectsEndedBefore = heroPreviewStage.ShowcaseLaunchEffectsEnded;
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All)
            {
                SelectShowcaseRole(role.Id);
                // For each role, a confirmation is started with false and inspected after 0.08 s,
                // while input should be locked and the progress fill past 0.02. Both the showcase
                // and the launch must carry the role's equipped cosmetic from MetaProgression.
                BeginShowcaseExpeditionConfirmation(false);
                yield return new WaitForSecondsRealtime(0.08f);
                IxdetraCosmeticId equipped = MetaProgression.GetEquippedCosmetic(role.Id);
                confirmationRoleMask |= 1 << (int)ShowcaseConfirmationRole;
                // The aspect probe runs before the framing flag is read. A role's bit in
                // launchFramingRoleMask needs both the framing and the aspects to pass.
                bool aspectReady = heroPreviewStage.ProbeShowcaseLaunchAspects();
                if (heroPreviewStage.ShowcaseLaunchFramingReady && aspectReady)
                    launchFramingRoleMask |= 1 << (int)role.Id;
                confirmationBound &= ShowcaseExpeditionConfirming && ShowcaseConfirmationInputLocked &&
                    ShowcaseConfirmationPresentationReady && showcaseConfirmationProgressFill.fillAmount > 0.02f &&
                    ShowcaseConfirmationRole == role.Id && showcaseRole == role.Id && showcaseCosmetic == equipped &&
                    heroPreviewStage.ShowcaseLaunchRole == role.Id && heroPreviewStage.ShowcaseLaunchCosmetic == equipped &&
                    heroPreviewStage.ShowcaseLaunchEffectReady && heroPreviewStage.ShowcaseLaunchEffectActive &&
                    heroPreviewStage.ShowcaseLaunchFramingReady && heroPreviewStage.ShowcaseLaunchHeroHeight >= 0.38f &&
                    heroPreviewStage.ShowcaseLaunchAspectMask == 3 && !heroPreviewStage.ShowcaseLineupVisible &&
                    CombatFeedback.LastHeroLaunchRole == role.Id;
                // Skipping and waiting 0.28 s must end the confirmation and its effect while
                // leaving the showcase visible. This is why every counter below grows by exactly
                // three in this loop.
                RequestShowcaseConfirmationSkip();
                yield return new WaitForSecondsRealtime(0.28f);
                confirmationBound &= !ShowcaseExpeditionConfirming && CharacterShowcaseVisible &&
                    !heroPreviewStage.ShowcaseLaunchEffectActive;
            }
            bool confirmationReady = confirmationRoleMask == 7 && launchFramingRoleMask == 7 &&
                ShowcaseConfirmationGlyphRoleMask == 7 && confirmationBound && ShowcaseLaunchResourcesPrepared &&
                ShowcaseLaunchPrewarmPasses >= 1 && heroPreviewStage.ShowcaseLaunchPrewarmCount >= 1 &&
                CombatFeedback.HeroLaunchPrewarmRequests >= 1 &&
                (CombatFeedback.HeroLaunchPrewarmedCueMask & 7) == 7 &&
                ShowcaseConfirmationPresentations - confirmationPresentationsBefore == 3 &&
                ShowcaseConfirmationCompletions - confirmationCompletionsBefore == 3 &&
                ShowcaseConfirmationSkipRequests - confirmationSkipsBefore == 3 &&
                CombatFeedback.HeroLaunchSignalsPlayed - launchSignalsBefore == 3 &&
                CombatFeedback.HeroLaunchHapticRequests - launchHapticsBefore == 3 &&
                (CombatFeedback.HeroLaunchRoleMask & 7) == 7 && heroPreviewStage.ShowcaseLaunchPoses >= 3 &&
                heroPreviewStage.ShowcaseLaunchEffectsPlayed - launchEffectsBefore == 3 &&
                heroPreviewStage.ShowcaseLaunchEffectsEnded - launchEffectsEndedBefore == 3 &&
                (heroPreviewStage.ShowcaseLaunchEffectRoleMask & 7) == 7 &&
                heroPreviewStage.ShowcaseLaunchPeakParts == 6;
            // These are read before the final launch, because afterwards the showcase is expected
            // to be hidden.
            bool cosmeticLayout = ShowcaseCosmeticLayoutReady;
            bool showcaseStayedVisible = CharacterShowcaseVisible;
            // This time confirmation starts with true for Nox and is skipped at once. The checks
            // below expect the game to leave hero choice with Nox playing the intro.
            SelectShowcaseRole(HeroRoleId.Nox);
            BeginShowcaseExpeditionConfirmation(true);
            RequestShowcaseConfirmationSkip();
            yield return new WaitForSecondsRealtime(0.28f);
            // The launch must have sampled at least 24 frames, averaging at most 20.5 ms with a
            // 95th percentile of at most 26 ms.
            bool launchPerformanceReady = ShowcaseLaunchFrameSampleCount >= 24 &&
                ShowcaseLaunchAverageFrameMs <= 20.5f && ShowcaseLaunchP95FrameMs <= 26f;
            // Either lookup may find nothing. Every check on the camera or environment is guarded,
            // so a missing object fails the check instead of throwing.
            FollowCamera actionCamera = FindFirstObjectByType<FollowCamera>();
            bool introContinuityReady = actionCamera != null && actionCamera.HeroIntroBridgeReady &&
                actionCamera.HeroIntroBridgeHeightError <= 0.045f && actionCamera.HeroIntroBridgeCenterError <= 0.045f;
            bool introPartyReady = actionCamera != null && actionCamera.HeroIntroPartyStagingReady &&
                actionCamera.HeroIntroPartyStagingRoleMask == 0b11 && actionCamera.HeroIntroPartyMinimumSpacing >= 0.38f;
            ExpeditionRoomEnvironment introEnvironment = FindFirstObjectByType<ExpeditionRoomEnvironment>();
            int introStageParts = introEnvironment != null ? introEnvironment.HeroIntroStageVisualParts : 0;
            // Mobile builds need at least 10 intro stage visual parts, other platforms 14.
            int requiredIntroStageParts = Application.isMobilePlatform ? 10 : 14;
            bool introLightingReady = introEnvironment != null && introEnvironment.HeroIntroLightingReady;
            bool introStageReady = introEnvironment != null && introEnvironment.HeroIntroStageReady && introLightingReady &&
                introEnvironment.HeroIntroStageRole == HeroRoleId.Nox && introStageParts >= requiredIntroStageParts;
            bool introContactShadowsReady = ValidateHeroIntroContactShadows(game);
            // Requiring at least one enemy stops an empty enemy list from passing the hidden-enemy
            // check vacuously.
            bool introEnemiesHidden = EnemyVisual.HeroIntroEnemiesHidden &&
                EnemyVisual.HeroIntroHiddenVisualCount == game.Enemies.Count && game.Enemies.Count > 0;
            bool identityReady = HeroIntroIdentityContrastReady && HeroIntroIdentityLayoutReady &&
                ProbeHeroIntroIdentityAspects();
            // The counter deltas are now four: the three skipped confirmations plus this committed
            // launch.
            bool expeditionCommitted = !game.ChoosingHero && game.Player.Role.Id == HeroRoleId.Nox &&
                game.Player.HeroIntroPoseReady && game.Player.HeroIntroSignatureVfxReady && !CharacterShowcaseVisible && game.IsHeroIntroPlaying &&
                ShowcaseTransitionBridgeReady && ShowcaseTransitionInputUnlockReady &&
                introContinuityReady && introPartyReady && introStageReady &&
                introContactShadowsReady && introEnemiesHidden && identityReady &&
                ShowcaseConfirmationCompletions - confirmationCompletionsBefore == 4 &&
                CombatFeedback.HeroLaunchSignalsPlayed - launchSignalsBefore == 4 &&
                CombatFeedback.HeroLaunchHapticRequests - launchHapticsBefore == 4 &&
                heroPreviewStage.ShowcaseLaunchEffectsPlayed - launchEffectsBefore == 4 &&
                heroPreviewStage.ShowcaseLaunchEffectsEnded - launchEffectsEndedBefore == 4 &&
                !heroPreviewStage.ShowcaseLaunchEffectActive;
            // Waiting out the rest of the intro plus 0.08 s lets the intro end. Enemies must then
            // be visible again and the intro stage must be torn down.
            yield return new WaitForSecondsRealtime(game.HeroIntroRemaining + 0.08f);
            bool introReleased = !EnemyVisual.HeroIntroEnemiesHidden && EnemyVisual.HeroIntroHiddenVisualCount == 0 &&
                introEnvironment != null && !introEnvironment.HeroIntroStageReady;
            // The overall result needs every phase flag plus the stage's own counters, such as at
            // least three role changes, six zoom changes and six idle poses, and the final role
            // still being Nox.
            bool passed = selectionLabelsReady && showcaseStayedVisible && expeditionCommitted &&
                launchPerformanceReady && roleMask == 7 && cosmeticMask == 7 && cosmeticBindings && cosmeticLayout && lineupReady &&
                confirmationReady && modelsVisible && socketContracts && bramArmCoverReady &&
                heroPreviewStage.ShowcaseLightingReady && heroPreviewStage.ShowcaseEquipmentIsolated &&
                heroPreviewStage.ShowcaseRole == HeroRoleId.Nox && gamepadControls &&
                heroPreviewStage.ShowcaseRoleChanges >= 3 && heroPreviewStage.ShowcaseActionsPlayed >= 9 &&
                heroPreviewStage.ShowcaseAuthoredTriggersPlayed >= 9 &&
                heroPreviewStage.ShowcaseRotations >= 3 && heroPreviewStage.ShowcaseZoomChanges >= 6 &&
                heroPreviewStage.ShowcaseIdlePoses >= 6 && minimumZoomRange >= 0.9f &&
                framingReady && introReleased;
            // The detailed line logs the raw masks, deltas and diagnostics behind each flag so a
            // failure can be traced; the summary line after it carries only the phase results.
            Debug.Log($"[CharacterShowcaseSmoke] visible={showcaseStayedVisible} roles={roleMask} cosmetics={cosmeticMask}/{cosmeticBindings} " +
                $"cosmeticLayout={cosmeticLayout} cosmeticChanges={heroPreviewStage.ShowcaseCosmeticChanges} lineup={lineupReady}/{lineupRoleMask}/{lineupCosmeticCoverage}/{lineupCosmeticsBound}/" +
                $"{heroPreviewStage.LineupModelCount}/{heroPreviewStage.LineupLightingReady}/{heroPreviewStage.LineupEquipmentReady}/select:{lineupSelectionMask}-{lineupSelectionBound}-{ShowcaseLineupSelectionLayoutReady}-{ShowcaseLineupDragForwardersReady}-{heroPreviewStage.LineupSelectionChanges}-{heroPreviewStage.LineupSelectionHighlightReady}/" +
                $"depth:{heroPreviewStage.LineupSelectionDepthReady}-{heroPreviewStage.LineupSelectionDepthRoleMask}-{heroPreviewStage.LineupSelectionDepthTransitions}/" +
                $"pose:{heroPreviewStage.LineupRolePoseReady}-{CharacterVisual.LineupSelectionPoseRoleMask}-{CharacterVisual.LineupCompanionIdleRoleMask}/" +
                $"effect:{heroPreviewStage.LineupSelectionEffectReady}-{heroPreviewStage.LineupSelectionEffectsPlayed}-{heroPreviewStage.LineupSelectionEffectsEnded}-{heroPreviewStage.LineupSelectionEffectRoleMask}-{heroPreviewStage.LineupSelectionEffectPeakScale:0.00}/" +
                $"selectionSensory:{lineupSensoryReady}-{CombatFeedback.LineupSelectionSignalsPlayed - lineupSelectionSignalsBefore}-{CombatFeedback.LineupSelectionHapticRequests - lineupSelectionHapticsBefore}-" +
                $"{CombatFeedback.LineupSelectionHapticsDispatched - lineupSelectionDispatchesBefore}-{CombatFeedback.LineupSelectionRoleMask}-{CombatFeedback.LineupSelectionPrewarmedCueMask}/" +
                $"order:{heroPreviewStage.LineupScreenOrderReady}-{heroPreviewStage.LineupScreenOrderDiagnostic}/" +
                $"{lineupFarDistance - lineupNearDistance:0.00}m/{lineupFraming}/adaptive:{heroPreviewStage.LineupAdaptiveFramingCorrections}-" +
                $"{heroPreviewStage.LineupMaximumViewportOverflow:0.000} confirm={confirmationReady}/{confirmationRoleMask}/{ShowcaseConfirmationGlyphRoleMask}/{confirmationBound}/{ShowcaseConfirmationPresentations}-" +
                $"{ShowcaseConfirmationCompletions}-{ShowcaseConfirmationSkipRequests}/{heroPreviewStage.ShowcaseLaunchPoses}/sensory:{CombatFeedback.HeroLaunchSignalsPlayed - launchSignalsBefore}-" +
                $"{CombatFeedback.HeroLaunchHapticRequests - launchHapticsBefore}-{CombatFeedback.HeroLaunchRoleMask}/vfx:{heroPreviewStage.ShowcaseLaunchEffectsPlayed - launchEffectsBefore}-" +
                $"{heroPreviewStage.ShowcaseLaunchEffectsEnded - launchEffectsEndedBefore}-{heroPreviewStage.ShowcaseLaunchEffectRoleMask}/{heroPreviewStage.ShowcaseLaunchPeakParts}/" +
                $"launchFraming:{launchFramingRoleMask}-{heroPreviewStage.ShowcaseLaunchAspectMask}-{heroPreviewStage.ShowcaseLaunchFramingDiagnostic}/" +
                $"introContinuity:{introContinuityReady}-{actionCamera?.HeroIntroBridgeDiagnostic}/" +
                $"introPose:{game.Player.HeroIntroPoseReady}-{game.Player.HeroIntroPosePresentations}-{CharacterVisual.HeroIntroPoseRoleMask}/" +
                $"signature:{game.Player.HeroIntroSignatureVfxReady}-{game.Player.HeroIntroSignatureVfxPresentations}-" +
                $"{game.Player.LastHeroIntroSignatureVfxParts}-{CharacterVisual.HeroIntroSignatureVfxRoleMask}/" +
                $"introStage:{introStageReady}-{introStageParts}/{requiredIntroStageParts}-{introEnvironment?.HeroIntroStageRole}-" +
                $"lighting:{introLightingReady}-contacts:{introContactShadowsReady}-life:{introEnvironment?.HeroIntroStagePresentations}/{introEnvironment?.HeroIntroStageEnds}/enemies:{introEnemiesHidden}-{game.Enemies.Count}-{introReleased}/" +
                $"identity:{identityReady}-{HeroIntroIdentityAspectMask}-{HeroIntroIdentityLayoutDiagnostic}/" +
                $"prewarm:{ShowcaseLaunchResourcesPrepared}-{heroPreviewStage.ShowcaseLaunchPrewarmCount}-{CombatFeedback.HeroLaunchPrewarmedCueMask}-{CombatFeedback.LineupSelectionPrewarmedCueMask}/" +
                $"progress:{ShowcaseConfirmationMaximumProgress:0.00}/performance:{launchPerformanceReady}-{ShowcaseLaunchFrameSampleCount}-{ShowcaseLaunchAverageFrameMs:0.00}/{ShowcaseLaunchP95FrameMs:0.00}ms/" +
                $"commit:{expeditionCommitted}-{game.Player.Role.Id}-{ShowcaseTransitionBridgeReady}-{ShowcaseTransitionInputUnlockReady} final={heroPreviewStage.ShowcaseRole}/{heroPreviewStage.ShowcaseCosmetic} models={modelsVisible} sockets={socketContracts} threePointLight={heroPreviewStage.ShowcaseLightingReady} equipmentIsolated={heroPreviewStage.ShowcaseEquipmentIsolated} " +
                $"actions={heroPreviewStage.ShowcaseActionsPlayed} authored={heroPreviewStage.ShowcaseAuthoredTriggersPlayed} idle={heroPreviewStage.ShowcaseIdlePoses} rotations={heroPreviewStage.ShowcaseRotations} zoomChanges={heroPreviewStage.ShowcaseZoomChanges} " +
                $"gamepad={gamepadControls}/{ShowcaseGamepadRoleCommands}-{ShowcaseGamepadCosmeticCommands}-{ShowcaseGamepadLineupCommands}-{ShowcaseGamepadActionCommands}-{ShowcaseGamepadViewCommands} " +
                $"prompts={ShowcasePromptSchemesValidated} minZoomRange={minimumZoomRange:0.00}m framing={framingReady}/{framingDiagnostics} passed={passed}");
            Debug.Log($"[CharacterShowcaseSmokeSummary] selectionLabels={selectionLabelsReady} lineup={lineupReady} confirmation={confirmationReady} intro={expeditionCommitted}/{introStageReady}/{introLightingReady}/{introContactShadowsReady} performance={launchPerformanceReady}/{ShowcaseLaunchAverageFrameMs:0.00}/{ShowcaseLaunchP95FrameMs:0.00}ms passed={passed}");
            // With the hold flag, the app stays open 12 s after logging before it quits.
            bool hold = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCharacterShowcaseHold") >= 0;
            if (hold)
                yield return new WaitForSecondsRealtime(12f);
            // Exit code 0 means every check passed and 11 means at least one failed.
            Application.Quit(passed ? 0 : 11);
        }

        /// <summary>
        /// Opens the showcase, waits 0.75 s of real time, then hands control to the preview stage's
        /// resize coroutine. Unity runs a yielded IEnumerator to completion, so this coroutine
        /// finishes when that one does.
        /// </summary>
        private System.Collections.IEnumerator RunPreviewWindowResizeSmoke()
        {
            yield return null;
            OpenShowcase();
            yield return new WaitForSecondsRealtime(0.75f);
            yield return heroPreviewStage.RunWindowResizeSmoke();
        }

        /// <summary>
        /// Captures a pixel-density comparison for each role, reset to the default view in idle,
        /// and then one for the whole lineup, all into one folder under persistentDataPath. Each
        /// capture waits 0.75 s first. Any failed capture exits with 73, otherwise 0.
        /// </summary>
        private System.Collections.IEnumerator RunPreviewPixelDensityCapture()
        {
            yield return null;
            OpenShowcase();
            yield return new WaitForSecondsRealtime(0.75f);
            string directory = System.IO.Path.Combine(Application.persistentDataPath, "PreviewPixelDensityCaptures");
            bool passed = true;
            foreach (HeroRoleDefinition role in HeroRoleCatalog.All)
            {
                SelectShowcaseRole(role.Id);
                heroPreviewStage.ResetShowcaseView();
                heroPreviewStage.PlayShowcaseIdle();
                yield return new WaitForSecondsRealtime(0.75f);
                passed &= heroPreviewStage.CapturePixelDensityComparison(directory);
            }
            SetShowcaseLineup(true);
            heroPreviewStage.ResetShowcaseView();
            yield return new WaitForSecondsRealtime(0.75f);
            passed &= heroPreviewStage.CapturePixelDensityComparison(directory);
            Debug.Log($"[PreviewPixelDensityCapture] allRolesAndParty={passed} directory={directory}");
            Application.Quit(passed ? 0 : 73);
        }
    }
}
