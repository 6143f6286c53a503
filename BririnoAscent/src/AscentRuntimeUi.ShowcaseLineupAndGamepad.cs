/*
 * Runs the hero-selection showcase: the lineup toggle, role and cosmetic buttons, gamepad control
 * of the preview, and self-checks of layout and input. UpdateShowcaseGamepadInput polls one
 * gamepad each frame and sends stick, shoulder, d-pad, face-button and trigger input to the
 * ApplyShowcaseGamepad methods. Each of those changes the selection or the preview stage and bumps
 * its own command counter, which ProbeShowcaseGamepadControls reads. Selection lives in
 * showcaseRole and showcaseCosmetic and is also pushed to heroPreviewStage, so both must be
 * updated together. The Validate methods measure button bounds against the showcase panel or
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Turning the lineup on also pushes the current showcaseRole to the stage, so the
        /// highlighted hero matches the button marked as selected. The role buttons are shown only
        /// while the lineup is on, and they are refreshed whether it is being turned on or off.
        /// </summary>
        private void SetShowcaseLineup(bool value)
        {
            heroPreviewStage?.SetShowcaseLineup(value);
            if (value) heroPreviewStage?.SetLineupSelection(showcaseRole);
            if (showcaseLineupText != null) showcaseLineupText.text = value ? "한 명 보기" : "함께 보기";
            if (showcaseLineupButton != null) SetButtonColor(showcaseLineupButton, value ? new Color(.16f,.58f,.54f,.98f) : new Color(.20f,.30f,.50f,.96f));
            for (var index = 0; index < showcaseLineupRoleButtons.Length; index++) if (showcaseLineupRoleButtons[index] != null) showcaseLineupRoleButtons[index].gameObject.SetActive(value);
            RefreshLineupRoleButtons();
        }
        /// <summary>
        /// Button i stands for HeroRoleCatalog.All[i], and the texts array uses the same index. The
        /// catalog must be at least as long as the button array. Null button or text pairs are
        /// skipped.
        /// </summary>
        private void RefreshLineupRoleButtons()
        {
            for (var index = 0; index < showcaseLineupRoleButtons.Length; index++)
            {
                var button = showcaseLineupRoleButtons[index];
                var text = showcaseLineupRoleTexts[index];
                if (button == null || text == null) continue;
                var role = HeroRoleCatalog.All[index];
                var selected = role.Id == showcaseRole;
                // The label is the upper-cased display name, with a second line that differs for
                // the selected role.
                text.text = role.DisplayName.ToUpperInvariant() + (selected ? "\n선택됨" : "\n선택");
                var image = button.GetComponent<Image>();
                // The selected role's accent tint uses alpha 0.16 and the others 0.018, so only
                // the selected button shows a visible wash of its role color.
                if (image != null) image.color = new Color(role.AccentColor.r, role.AccentColor.g, role.AccentColor.b, selected ? 0.16f : 0.018f);
                var colors = button.colors;
                // The ColorBlock tints multiply the Image color. A white normal tint leaves the
                // alpha above in control, and the highlight alpha (0.92 against 0.38) still
                // favours the selected role.
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f,1f,1f, selected ? 0.92f : 0.38f);
                colors.pressedColor = new Color(1f,1f,1f, 0.58f);
                button.colors = colors;
            }
        }
        private void SelectShowcaseCosmetic(IxdetraCosmeticId cosmetic)
        {
            // The field is set before the refresh because RefreshShowcaseCosmetics compares each
            // button against showcaseCosmetic to choose its highlight.
            showcaseCosmetic = cosmetic;
            heroPreviewStage?.SetShowcaseCosmetic(cosmetic);
            RefreshShowcaseCosmetics();
        }
        private void RefreshShowcaseCosmetics()
        {
            // Accent colors and ownership both depend on the current role, so a role change needs
            // a fresh call here.
            var role = HeroRoleCatalog.Get(showcaseRole);
            for (var index = 0; index < showcaseCosmeticButtons.Length; index++)
            {
                // Buttons, texts and IxdetraCosmeticCatalog.All are indexed in parallel. A
                // catalog shorter than the button array throws here.
                var cosmetic = IxdetraCosmeticCatalog.All[index];
                var owned = MetaProgression.OwnsCosmetic(showcaseRole, cosmetic.Id);
                var name = IxdetraCosmeticCatalog.KoreanName(cosmetic.Id);
                // A cosmetic the role does not own gets a preview suffix; an owned one shows its
                // bare name.
                if (showcaseCosmeticTexts[index] != null) showcaseCosmeticTexts[index].text = name + (owned ? "" : " · 미리보기");
                // The selected cosmetic is its accent lerped 18% toward white. The others are
                // lerped 55% toward black, so the selected one stands out while keeping its hue.
                SetButtonColor(showcaseCosmeticButtons[index], cosmetic.Id == showcaseCosmetic
                    ? Color.Lerp(IxdetraCosmeticCatalog.Accent(role, cosmetic.Id), Color.white, .18f)
                    : Color.Lerp(IxdetraCosmeticCatalog.Accent(role, cosmetic.Id), Color.black, .55f));
            }
        }
        /// <summary>
        /// Fails if the panel or any button or label is missing. Each button must sit inside the
        /// panel within 1 unit, and its label's preferred width must fit its rect within 1 unit.
        /// Each button must start at least 8 units right of the previous one's right edge, so the
        /// array must run left to right. Example: previous right edge 100 and next min.x 105 fails,
        /// since 105 &lt; 108.
        /// </summary>
        private bool ValidateShowcaseCosmeticLayout()
        {
            if (showcasePanel == null) return false;
            var panel = showcasePanel.rect;
            // Negative infinity lets the first button pass the gap check.
            var previousRight = float.NegativeInfinity;
            for (var index = 0; index < showcaseCosmeticButtons.Length; index++)
            {
                var button = showcaseCosmeticButtons[index]; var label = showcaseCosmeticTexts[index];
                if (button == null || label == null) return false;
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(showcasePanel, button.GetComponent<RectTransform>());
                if (bounds.min.x < panel.xMin - 1f || bounds.max.x > panel.xMax + 1f || bounds.min.y < panel.yMin - 1f || bounds.max.y > panel.yMax + 1f || bounds.min.x < previousRight + 8f) return false;
                if (label.preferredWidth > label.rectTransform.rect.width + 1f) return false;
                previousRight = bounds.max.x;
            }
            return true;
        }
        /// <summary>
        /// Same checks as the cosmetic layout, but measured inside showcaseFrame, with a 7-unit gap
        /// and a check that the label's preferred height fits as well.
        /// </summary>
        private bool ValidateShowcaseLineupSelectionLayout()
        {
            if (showcaseFrame == null) return false;
            var frame = showcaseFrame.rect;
            var previousRight = float.NegativeInfinity;
            for (var index = 0; index < showcaseLineupRoleButtons.Length; index++)
            {
                var button = showcaseLineupRoleButtons[index]; var label = showcaseLineupRoleTexts[index];
                if (button == null || label == null) return false;
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(showcaseFrame, button.GetComponent<RectTransform>());
                if (bounds.min.x < frame.xMin - 1f || bounds.max.x > frame.xMax + 1f ||
                    bounds.min.y < frame.yMin - 1f || bounds.max.y > frame.yMax + 1f ||
                    bounds.min.x < previousRight + 7f ||
                    label.preferredWidth > label.rectTransform.rect.width + 1f ||
                    label.preferredHeight > label.rectTransform.rect.height + 1f) return false;
                previousRight = bounds.max.x;
            }
            return true;
        }
        /// <summary>
        /// Every lineup role button needs a HeroShowcaseDrag component; any null button fails. An
        /// empty array passes.
        /// </summary>
        private bool ValidateShowcaseLineupDragForwarders()
        {
            foreach (var button in showcaseLineupRoleButtons)
            {
                if (button == null || button.GetComponent<HeroShowcaseDrag>() == null) return false;
            }

            return true;
        }
        private bool ValidateShowcaseConfirmationPresentation()
        {
            // This holds only while an expedition confirmation is in progress and every part of
            // the confirmation overlay exists and is active.
            if (!showcaseExpeditionConfirming || showcasePanel == null || showcaseConfirmationButton == null ||
                showcaseConfirmationText == null || showcaseConfirmationGlyphText == null || showcaseConfirmationGlyphOuter == null ||
                showcaseConfirmationGlyphInner == null || showcaseConfirmationProgressFill == null ||
                !showcaseConfirmationButton.gameObject.activeInHierarchy) return false;
            var confirmationBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                showcasePanel, showcaseConfirmationButton.GetComponent<RectTransform>());
            var panel = showcasePanel.rect;
            // The button must match the panel rect within 1 unit on all four sides, so it covers
            // the whole panel.
            return Mathf.Abs(confirmationBounds.min.x - panel.xMin) <= 1f &&
                Mathf.Abs(confirmationBounds.max.x - panel.xMax) <= 1f &&
                Mathf.Abs(confirmationBounds.min.y - panel.yMin) <= 1f &&
                Mathf.Abs(confirmationBounds.max.y - panel.yMax) <= 1f &&
                showcaseConfirmationButton.transform.GetSiblingIndex() ==
                    showcaseConfirmationButton.transform.parent.childCount - 1 &&
                showcaseConfirmationText.text.Contains("원정 준비 완료") &&
                showcaseConfirmationText.text.Contains("연출 건너뛰기") &&
                !string.IsNullOrEmpty(showcaseConfirmationGlyphText.text) &&
                showcaseConfirmationProgressFill.fillAmount >= 0f;
        }
        /// <summary>
        /// Each gamepad scheme gets its own button names. Any other scheme, including
        /// KeyboardMouse, falls to the pointer hint in the default arm.
        /// </summary>
        private static string ShowcaseControlHint(InputPromptScheme scheme)
        {
            return scheme switch
            {
                InputPromptScheme.PlayStation =>
                    "오른쪽 스틱: 회전·확대 · L1/R1: 캐릭터\n" +
                    "방향키 ←/→: 외형 · SHARE: 함께 보기\n" +
                    "△ 대기 · □ 공격 · L2 대시 · R2 스킬",
                InputPromptScheme.SteamDeck =>
                    "오른쪽 스틱: 회전·확대 · L1/R1: 캐릭터\n" +
                    "방향키 ←/→: 외형 · VIEW: 함께 보기\n" +
                    "Y 대기 · X 공격 · L2 대시 · R2 스킬",
                InputPromptScheme.Xbox =>
                    "오른쪽 스틱: 회전·확대 · LB/RB: 캐릭터\n" +
                    "방향키 ←/→: 외형 · VIEW: 함께 보기\n" +
                    "Y 대기 · X 공격 · LT 대시 · RT 스킬",
                _ => "드래그: 회전 · 휠 / 두 손가락: 확대·축소\n외형·동작은 오른쪽 메뉴에서 선택하세요",
            };
        }

        /// <summary>
        /// This is called every frame from the gamepad update, so the hint follows the active
        /// scheme as soon as it changes.
        /// </summary>
        private void RefreshShowcaseControlHint()
        {
            if (showcaseControlHintText != null)
                showcaseControlHintText.text = ShowcaseControlHint(PcGamepadSupport.ActiveScheme);
        }

        private void ApplyShowcaseGamepadRole(int direction)
        {
            var roleCount = HeroRoleCatalog.All.Count;
            // Adding roleCount keeps the left operand non-negative for direction -1. With three
            // roles, role 0 goes to (0 - 1 + 3) % 3 = 2. This relies on HeroRoleId values running
            // from 0 in catalog order.
            var nextRole = (HeroRoleId)(((int)showcaseRole + direction + roleCount) % roleCount);
            // While the lineup is visible, the step moves the lineup selection instead of the
            // single-hero showcase role.
            if (heroPreviewStage?.ShowcaseLineupVisible == true) SelectLineupRole(nextRole);
            else SelectShowcaseRole(nextRole);
            // The counter goes up on every call, even when nothing visible changes; the probe
            // relies on exact counts.
            ++ShowcaseGamepadRoleCommands;
        }
        private void ApplyShowcaseGamepadCosmetic(int direction)
        {
            var count = IxdetraCosmeticCatalog.All.Count;
            // Same wrap as role selection. It relies on IxdetraCosmeticId values being contiguous
            // from 0 in catalog order.
            SelectShowcaseCosmetic((IxdetraCosmeticId)(((int)showcaseCosmetic + direction + count) % count));
            ++ShowcaseGamepadCosmeticCommands;
        }
        private void ApplyShowcaseGamepadLineup()
        {
            // Each call flips the lineup, so two calls bring it back to where it started.
            ToggleShowcaseLineup();
            ++ShowcaseGamepadLineupCommands;
        }
        private void ApplyShowcaseGamepadAction(ShowcasePreviewAction action)
        {
            // An action with no matching case plays nothing but is still counted.
            switch (action)
            {
                case ShowcasePreviewAction.Idle: heroPreviewStage?.PlayShowcaseIdle(); break;
                case ShowcasePreviewAction.Attack: heroPreviewStage?.PlayShowcaseAttack(); break;
                case ShowcasePreviewAction.Dash: heroPreviewStage?.PlayShowcaseDash(); break;
                case ShowcasePreviewAction.Skill: heroPreviewStage?.PlayShowcaseSkill(); break;
            }
            ++ShowcaseGamepadActionCommands;
        }
        private bool ApplyShowcaseGamepadView(Vector2 rightStick, float deltaTime)
        {
            // Stick input with squared magnitude up to 0.0001 (length 0.01) counts as idle and is
            // not reported as handled.
            if (heroPreviewStage == null || rightStick.sqrMagnitude <= 0.0001f) return false;
            // Rotation is scaled by 90 per second at full deflection. For example, x = 0.5 with a
            // 0.02 s frame rotates by 0.9. Zoom uses 0.65 per second on the y axis.
            if (Mathf.Abs(rightStick.x) > 0.001f) heroPreviewStage.RotateShowcase(rightStick.x * 90f * deltaTime);
            if (Mathf.Abs(rightStick.y) > 0.001f) heroPreviewStage.ZoomShowcase(rightStick.y * .65f * deltaTime);
            ++ShowcaseGamepadViewCommands;
            return true;
        }
        private void UpdateShowcaseGamepadInput()
        {
            // Outside hero choice, or with the showcase hidden, trigger ownership is reset so
            // stale held flags do not carry over.
            if (!game.ChoosingHero || !showcaseVisible)
            {
                ResetShowcaseTriggerOwner();
                return;
            }
            RefreshShowcaseControlHint();
            var gamepad = PcGamepadSupport.PollActiveGamepad();
            if (gamepad == null)
            {
                ResetShowcaseTriggerOwner();
                return;
            }
            // Trigger edge state belongs to one device. A different deviceId resets it before the
            // new id is adopted.
            if (showcaseTriggerDeviceId != gamepad.deviceId)
            {
                ResetShowcaseTriggerOwner();
                showcaseTriggerDeviceId = gamepad.deviceId;
            }
            var input = PcGamepadSupport.FilterStick(gamepad.rightStick.ReadValue());
            // Unscaled delta keeps the view controls moving even when Time.timeScale is 0.
            var handled = ApplyShowcaseGamepadView(input, Time.unscaledDeltaTime);
            if (gamepad.leftShoulder.wasPressedThisFrame) { ApplyShowcaseGamepadRole(-1); handled = true; }
            if (gamepad.rightShoulder.wasPressedThisFrame) { ApplyShowcaseGamepadRole(1); handled = true; }
            if (gamepad.dpad.left.wasPressedThisFrame) { ApplyShowcaseGamepadCosmetic(-1); handled = true; }
            if (gamepad.dpad.right.wasPressedThisFrame) { ApplyShowcaseGamepadCosmetic(1); handled = true; }
            if (gamepad.selectButton.wasPressedThisFrame) { ApplyShowcaseGamepadLineup(); handled = true; }
            if (gamepad.buttonNorth.wasPressedThisFrame) { ApplyShowcaseGamepadAction(ShowcasePreviewAction.Idle); handled = true; }
            if (gamepad.buttonWest.wasPressedThisFrame) { ApplyShowcaseGamepadAction(ShowcasePreviewAction.Attack); handled = true; }
            // The triggers are analog, so 0.55 counts as pressed. Comparing with last frame's held
            // flags makes Dash and Skill fire once per press, not every frame the trigger is held.
            var leftTriggerHeld = gamepad.leftTrigger.ReadValue() >= 0.55f;
            var rightTriggerHeld = gamepad.rightTrigger.ReadValue() >= 0.55f;
            if (leftTriggerHeld && !showcaseLeftTriggerHeld) { ApplyShowcaseGamepadAction(ShowcasePreviewAction.Dash); handled = true; }
            if (rightTriggerHeld && !showcaseRightTriggerHeld) { ApplyShowcaseGamepadAction(ShowcasePreviewAction.Skill); handled = true; }
            showcaseLeftTriggerHeld = leftTriggerHeld;
            showcaseRightTriggerHeld = rightTriggerHeld;
            // Only frames where the showcase used some input call the suppression.
            if (handled) PcGamepadSupport.SuppressCombatForCurrentFrame();
        }

        /// <summary>
        /// Fires every command in pairs that cancel: role +1 then -1, cosmetic +1 then -1, and the
        /// lineup toggled twice. Success needs the role, cosmetic and lineup back to their first
        /// state and each counter to have grown by exactly the number of calls. The four actions
        /// still play and the view rotation and zoom are not undone, so this changes the live
        /// preview.
        /// </summary>
        private bool ProbeShowcaseGamepadControls()
        {
            var initialRole = showcaseRole;
            var initialCosmetic = showcaseCosmetic;
            var roleBefore = ShowcaseGamepadRoleCommands;
            var cosmeticBefore = ShowcaseGamepadCosmeticCommands;
            var actionBefore = ShowcaseGamepadActionCommands;
            var viewBefore = ShowcaseGamepadViewCommands;
            var lineupBefore = ShowcaseGamepadLineupCommands;

            ApplyShowcaseGamepadRole(1); ApplyShowcaseGamepadRole(-1);
            ApplyShowcaseGamepadCosmetic(1); ApplyShowcaseGamepadCosmetic(-1);
            ApplyShowcaseGamepadLineup(); ApplyShowcaseGamepadLineup();
            ApplyShowcaseGamepadAction(ShowcasePreviewAction.Idle);
            ApplyShowcaseGamepadAction(ShowcasePreviewAction.Attack);
            ApplyShowcaseGamepadAction(ShowcasePreviewAction.Dash);
            ApplyShowcaseGamepadAction(ShowcasePreviewAction.Skill);
            ApplyShowcaseGamepadView(new Vector2(.7f, -.6f), .2f);
            // A KeyboardMouse hint must mention drag and zoom, and every other scheme's hint must
            // name character, cosmetic, lineup and skill. The return needs exactly 4 schemes to
            // pass.
            ShowcasePromptSchemesValidated = 0;
            foreach (InputPromptScheme scheme in System.Enum.GetValues(typeof(InputPromptScheme)))
            {
                var hint = ShowcaseControlHint(scheme);
                var valid = scheme == InputPromptScheme.KeyboardMouse
                    ? hint.Contains("드래그") && hint.Contains("확대")
                    : hint.Contains("캐릭터") && hint.Contains("외형") && hint.Contains("함께 보기") && hint.Contains("스킬");
                if (valid) ++ShowcasePromptSchemesValidated;
            }
            // Sets the on-screen hint back to the text for the live scheme.
            RefreshShowcaseControlHint();
            return showcaseRole == initialRole && showcaseCosmetic == initialCosmetic &&
                heroPreviewStage.ShowcaseCosmetic == initialCosmetic &&
                !heroPreviewStage.ShowcaseLineupVisible &&
                ShowcaseGamepadRoleCommands - roleBefore == 2 && ShowcaseGamepadCosmeticCommands - cosmeticBefore == 2 &&
                ShowcaseGamepadLineupCommands - lineupBefore == 2 &&
                ShowcaseGamepadActionCommands - actionBefore == 4 &&
                ShowcaseGamepadViewCommands - viewBefore == 1 && ShowcasePromptSchemesValidated == 4;
        }
        private static bool ValidateHeroIntroContactShadows(AscentGame targetGame)
        {
            // Requires a player and exactly two companions, each with a CharacterVisual whose
            // contact shadow is ready; a null companion fails.
            if (targetGame?.Player == null || targetGame.Companions.Count != 2) return false;
            var player = targetGame.Player.GetComponent<CharacterVisual>();
            if (player == null || !player.ContactShadowReady) return false;
            foreach (var companion in targetGame.Companions)
            {
                var visual = companion != null ? companion.GetComponent<CharacterVisual>() : null;
                if (visual == null || !visual.ContactShadowReady) return false;
            }
            return true;
        }
    }
}
