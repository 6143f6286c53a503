/*
 * Builds the in-game HUD widgets: the combat status panel with its party boon strip, two fading
 * popups for perfect-dodge rewards and boss rune results, the network party panel with per-member
 * rows and lobby management buttons, and the pause and settings buttons. Each Build method creates
 * its hierarchy once through the shared CreatePanel, CreateText, CreateButton, SetAnchored and
 * Stretch helpers, keeps the created references in the class's fields, and leaves many pieces
 * inactive for other code to reveal. LayoutPartyHud reads the title, buttons and rows that
 * BuildPartyPanel creates, so it can only run after that build. Button callbacks look up the
 * NetworkSessionLauncher on first use and cache it in networkSession.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// The panel is pinned to the top-left of safeRoot and its children are stacked by negative
        /// offsets from its top edge. The left column holds title (-12), status (-45), ability
        /// (-76), health label (-108), health bar (-136), build (-169) and combat event (-194),
        /// while a right column at x 365 holds the chain timer and wave text.
        /// </summary>
        void BuildStatusPanel()
        {
            statusPanel = CreatePanel("Combat Status", safeRoot, new Color(0.025f, 0.035f, 0.1f, 0.82f));
            SetAnchored(statusPanel, new Vector2(0f, 1f), new Vector2(22f, -20f), new Vector2(690f, 220f), new Vector2(0f, 1f));

            titleText = CreateText("Title", statusPanel, 23, TextAnchor.MiddleLeft, new Color(0.78f, 0.86f, 1f), true);
            SetAnchored(titleText.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -12f), new Vector2(650f, 30f), new Vector2(0f, 1f));
            // The title is hidden at creation and stays hidden unless other code activates it.
            titleText.gameObject.SetActive(false);
            statusText = CreateText("Status", statusPanel, 21, TextAnchor.MiddleLeft, Color.white, true);
            SetAnchored(statusText.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -45f), new Vector2(650f, 28f), new Vector2(0f, 1f));
            abilityText = CreateText("Ability", statusPanel, 18, TextAnchor.MiddleLeft, new Color(0.72f, 0.84f, 1f), true);
            // Overflow lets a long ability line run past the 650-unit box instead of wrapping down
            // onto the health label below.
            abilityText.horizontalOverflow = HorizontalWrapMode.Overflow;
            SetAnchored(abilityText.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -76f), new Vector2(650f, 26f), new Vector2(0f, 1f));

            healthText = CreateText("Health Label", statusPanel, 18, TextAnchor.MiddleLeft, Color.white, true);
            SetAnchored(healthText.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -108f), new Vector2(320f, 24f), new Vector2(0f, 1f));

            RectTransform healthBar = CreatePanel("Health Bar", statusPanel, new Color(0.02f, 0.025f, 0.055f, 0.95f));
            SetAnchored(healthBar, new Vector2(0f, 1f), new Vector2(18f, -136f), new Vector2(330f, 18f), new Vector2(0f, 1f));
            // The fill is a left-origin horizontal Filled image stretched inside its dark bar, so
            // its fillAmount alone sets how much of the bar is lit.
            healthFill = CreatePanel("Health Fill", healthBar, Color.cyan).GetComponent<Image>();
            healthFill.type = Image.Type.Filled;
            healthFill.fillMethod = Image.FillMethod.Horizontal;
            healthFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(healthFill.rectTransform, 2f);
            comboRoot = CreatePanel("Lumi Chain Timer", statusPanel, new Color(0.02f, 0.035f, 0.07f, 0.96f));
            SetAnchored(comboRoot, new Vector2(0f, 1f), new Vector2(365f, -101f), new Vector2(285f, 12f), new Vector2(0f, 1f));
            comboFill = CreatePanel("Chain Time Fill", comboRoot, new Color(0.25f, 0.9f, 1f)).GetComponent<Image>();
            comboFill.type = Image.Type.Filled; comboFill.fillMethod = Image.FillMethod.Horizontal; comboFill.fillOrigin = (int)Image.OriginHorizontal.Left; Stretch(comboFill.rectTransform, 2f);
            comboText = CreateText("Chain Label", statusPanel, 14, TextAnchor.MiddleLeft, new Color(0.68f, 0.94f, 1f), true);
            SetAnchored(comboText.rectTransform, new Vector2(0f, 1f), new Vector2(365f, -84f), new Vector2(285f, 18f), new Vector2(0f, 1f));
            comboRoot.gameObject.SetActive(false); comboText.gameObject.SetActive(false);
            waveText = CreateText("Wave", statusPanel, 18, TextAnchor.MiddleLeft, new Color(0.78f, 0.82f, 0.95f), true);
            SetAnchored(waveText.rectTransform, new Vector2(0f, 1f), new Vector2(365f, -126f), new Vector2(285f, 28f), new Vector2(0f, 1f));
            buildText = CreateText("Blessing Build", statusPanel, 16, TextAnchor.MiddleLeft, new Color(0.72f, 0.9f, 0.82f), true);
            buildText.horizontalOverflow = HorizontalWrapMode.Overflow;
            SetAnchored(buildText.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -169f), new Vector2(650f, 25f), new Vector2(0f, 1f));
            combatEventText = CreateText("Accessible Combat Event", statusPanel, 17, TextAnchor.MiddleLeft, new Color(0.92f, 0.94f, 1f), true);
            // The combat event line starts blank so nothing is shown before the first event is
            // written.
            combatEventText.text = string.Empty;
            SetAnchored(combatEventText.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -194f), new Vector2(650f, 22f), new Vector2(0f, 1f));
            // These overrides replace the sizes passed to CreateText above, so title ends at 18
            // rather than 23, status at 18 rather than 21, and wave at 16 rather than 18.
            titleText.fontSize = 18;
            statusText.fontSize = 18;
            healthText.font = AscentUiFonts.Emphasis;
            healthText.fontSize = 20;
            abilityText.font = AscentUiFonts.Body;
            waveText.font = AscentUiFonts.Body;
            waveText.fontSize = 16;
            BuildPartyBoonStrip(statusPanel);
        }

        /// <summary>
        /// The chip count follows partyBoonChips.Length, and partyBoonAccents, partyBoonTexts and
        /// PartyBoonColors are indexed with the same i, so each must be at least as long. Chips are
        /// 210 wide and spaced 220 apart. With three chips the last starts at 440 and ends at 650,
        /// the strip's width.
        /// </summary>
        void BuildPartyBoonStrip(RectTransform panel)
        {
            partyBoonStrip = CreateRect("Persistent Party Boons", panel);
            SetAnchored(partyBoonStrip, new Vector2(0f, 1f), new Vector2(18f, -164f), new Vector2(650f, 28f), new Vector2(0f, 1f));
            for (int i = 0; i < partyBoonChips.Length; i++)
            {
                RectTransform chip = partyBoonChips[i] = CreatePanel($"Party Boon {i + 1}", partyBoonStrip, new Color(0.025f, 0.055f, 0.085f, 0.97f));
                SetAnchored(chip, new Vector2(0f, .5f), new Vector2(i * 220f, 0f), new Vector2(210f, 28f), new Vector2(0f, .5f));
                partyBoonAccents[i] = CreatePanel("Boon Accent", chip, PartyBoonColors[i]).GetComponent<Image>();
                SetAnchored(partyBoonAccents[i].rectTransform, new Vector2(0f, .5f), Vector2.zero, new Vector2(5f, 28f), new Vector2(0f, .5f));
                // The label colour is the chip's accent colour moved 48% toward white, giving a
                // lighter tint of the same hue.
                partyBoonTexts[i] = CreateText("Boon Name and Effect", chip, 14, TextAnchor.MiddleCenter, Color.Lerp(PartyBoonColors[i], Color.white, .48f), true);
                Stretch(partyBoonTexts[i].rectTransform, 6f);
                partyBoonTexts[i].fontStyle = FontStyle.Bold;
            }
            // The whole strip starts hidden, so no empty chips appear before boons are assigned.
            partyBoonStrip.gameObject.SetActive(false);
        }

        /// <summary>
        /// The popup sits centred 244 units below the screen middle. Its CanvasGroup starts at
        /// alpha 0 with raycasts and interaction off, so fading it in never lets it catch clicks.
        /// The root itself is also deactivated until shown.
        /// </summary>
        void BuildPerfectDodgeRewardPopup()
        {
            dodgeRewardRoot = CreatePanel("Perfect Dodge Reward Popup", safeRoot, new Color(0.018f, 0.026f, 0.075f, 0.94f));
            SetAnchored(dodgeRewardRoot, new Vector2(.5f, .5f), new Vector2(0f, -244f), new Vector2(510f, 72f), new Vector2(.5f, .5f));
            dodgeRewardCanvas = dodgeRewardRoot.gameObject.AddComponent<CanvasGroup>(); dodgeRewardCanvas.alpha = 0f; dodgeRewardCanvas.blocksRaycasts = false; dodgeRewardCanvas.interactable = false;
            dodgeRewardAccent = CreatePanel("Role Accent", dodgeRewardRoot, Color.cyan).GetComponent<Image>();
            SetAnchored(dodgeRewardAccent.rectTransform, new Vector2(0f, .5f), new Vector2(7f, 0f), new Vector2(8f, 54f), new Vector2(0f, .5f));
            dodgeRewardText = CreateText("Reward Label", dodgeRewardRoot, 19, TextAnchor.MiddleCenter, Color.white, true);
            dodgeRewardText.fontStyle = FontStyle.Bold; dodgeRewardText.lineSpacing = .82f; Stretch(dodgeRewardText.rectTransform, 10f);
            dodgeRewardRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Same structure as the dodge popup, but wider, placed 205 below the centre, and using the
        /// emphasis font with looser line spacing.
        /// </summary>
        void BuildBossRuneResultPopup()
        {
            bossRuneResultRoot = CreatePanel("Boss Rune Result Popup", safeRoot, new Color(0.015f, 0.025f, 0.07f, 0.94f));
            SetAnchored(bossRuneResultRoot, new Vector2(.5f, .5f), new Vector2(0f, -205f), new Vector2(700f, 76f), new Vector2(.5f, .5f));
            bossRuneResultCanvas = bossRuneResultRoot.gameObject.AddComponent<CanvasGroup>(); bossRuneResultCanvas.alpha = 0f; bossRuneResultCanvas.blocksRaycasts = false; bossRuneResultCanvas.interactable = false;
            bossRuneResultAccent = CreatePanel("Result Accent", bossRuneResultRoot, Color.cyan).GetComponent<Image>();
            SetAnchored(bossRuneResultAccent.rectTransform, new Vector2(0f, .5f), new Vector2(7f, 0f), new Vector2(9f, 58f), new Vector2(0f, .5f));
            bossRuneResultText = CreateText("Result Label", bossRuneResultRoot, 19, TextAnchor.MiddleCenter, Color.white, true);
            bossRuneResultText.font = AscentUiFonts.Emphasis; bossRuneResultText.fontStyle = FontStyle.Normal; bossRuneResultText.lineSpacing = 1.1f; Stretch(bossRuneResultText.rectTransform, 10f);
            bossRuneResultRoot.gameObject.SetActive(false);
        }

        void BuildPartyPanel()
        {
            partyPanel = CreatePanel("Network Party", safeRoot, new Color(0.025f, 0.035f, 0.1f, 0.86f));
            // The sibling index is recorded right after creation, before any other child of
            // safeRoot is added by this method.
            partyPanelBaseSiblingIndex = partyPanel.GetSiblingIndex();
            SetAnchored(partyPanel, Vector2.one, new Vector2(-22f, -136f), new Vector2(540f, 188f), Vector2.one);
            partyTitleText = CreateText("Title", partyPanel, 15, TextAnchor.MiddleLeft, new Color(0.62f, 0.82f, 1f), true);
            // The as-cast leaves partyTitle null for a plain Text, so only a LocalizedUiText
            // receives the horizontal inset.
            LocalizedUiText partyTitle = partyTitleText as LocalizedUiText;
            if (partyTitle != null) partyTitle.HorizontalGeometryInset = 6f;
            // With rich text off, any markup in the title is drawn literally rather than
            // interpreted.
            partyTitleText.supportRichText = false;
            partyTitleText.text = "협동 파티";
            SetAnchored(partyTitleText.rectTransform, new Vector2(0f, 1f), new Vector2(14f, -8f), new Vector2(280f, 24f), new Vector2(0f, 1f));

            // The three header buttons are right-aligned at x -12, -134 and -256, which is 112
            // width plus a 10-unit gap each.
            partyReadyButton = CreateButton("Party Ready", partyPanel, new Color(0.16f, 0.48f, 0.4f, 0.96f), out partyReadyText);
            SetAnchored(partyReadyButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-12f, -7f), new Vector2(112f, 27f), new Vector2(1f, 1f));
            partyReadyButton.onClick.AddListener(() => {
                if (networkSession == null) networkSession = Object.FindFirstObjectByType<NetworkSessionLauncher>();
                // Ready toggles by sending the inverse of the launcher's current local ready
                // state. Nothing happens if no launcher exists.
                if (networkSession != null) networkSession.SetLocalReady(!networkSession.IsLocalReady);
            });
            partyLockButton = CreateButton("Lobby Lock", partyPanel, new Color(0.24f, 0.34f, 0.5f, 0.96f), out partyLockText);
            SetAnchored(partyLockButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-134f, -7f), new Vector2(112f, 27f), new Vector2(1f, 1f));
            partyLockButton.onClick.AddListener(() => { if (networkSession == null) networkSession = Object.FindFirstObjectByType<NetworkSessionLauncher>(); networkSession?.ToggleLobbyLock(); });
            partyTransferButton = CreateButton("Host Transfer", partyPanel, new Color(0.38f, 0.27f, 0.56f, 0.96f), out partyTransferText);
            SetAnchored(partyTransferButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-256f, -7f), new Vector2(112f, 27f), new Vector2(1f, 1f));
            partyTransferButton.onClick.AddListener(() => {
                if (networkSession == null) networkSession = Object.FindFirstObjectByType<NetworkSessionLauncher>();
                if (networkSession == null) return;
                // The same button starts a host transfer or, while a migration plan exists,
                // cancels it.
                if (networkSession.HasHostMigrationPlan) networkSession.CancelHostTransfer(); else networkSession.BeginHostTransfer();
            });

            // Rows must be built after partyPanel is assigned, because BuildPartyHudRow parents
            // each row to it.
            for (int slot = 0; slot < partyHudRows.Length; slot++) partyHudRows[slot] = BuildPartyHudRow(slot);
            for (int i = 0; i < partyKickButtons.Length; i++)
            {
                // The loop variable is copied because a C# for-loop variable is shared across
                // iterations. Without the copy every kick callback would see the final value of i.
                int buttonIndex = i;
                partyKickButtons[i] = CreateButton($"Remove Player {i + 1}", partyPanel, new Color(0.5f, 0.18f, 0.23f, 0.96f), out Text label);
                SetAnchored(partyKickButtons[i].GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-12f, -39f - i * 44f), new Vector2(78f, 32f), new Vector2(1f, 1f));
                label.text = "내보내기"; label.fontSize = 14;
                partyKickButtons[i].onClick.AddListener(() => {
                    if (networkSession == null) networkSession = Object.FindFirstObjectByType<NetworkSessionLauncher>();
                    // The target is read from partyKickTargets at click time, so other code can
                    // change who a button removes without re-registering the listener.
                    if (networkSession != null) networkSession.KickPartyMember(partyKickTargets[buttonIndex]);
                });
                partyKickButtons[i].gameObject.SetActive(false);
            }
            // Indices 0 and 1 are written out, so partyKickButtons needs at least two entries.
            // Each button gets a disabled outline that is registered in pauseFocusOutlines.
            foreach (Button button in new[] { partyReadyButton, partyLockButton, partyTransferButton, partyKickButtons[0], partyKickButtons[1] })
            {
                Outline outline = button.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(.64f, .9f, 1f, 1f);
                outline.effectDistance = new Vector2(3f, -3f); outline.enabled = false; pauseFocusOutlines.Add(outline);
            }
            partyPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates one member row: a role accent strip at the left, an identity label, then health
        /// and skill columns at x 200 and x 350, each with a label above a thin left-filled bar.
        /// The starting position uses 47-unit steps, but LayoutPartyHud later repositions and
        /// resizes active rows.
        /// </summary>
        PartyHudRow BuildPartyHudRow(int index)
        {
            PartyHudRow row = new PartyHudRow();
            row.Root = CreatePanel($"Party Member {index + 1}", partyPanel, new Color(0.045f, 0.06f, 0.13f, 0.94f));
            SetAnchored(row.Root, new Vector2(0f, 1f), new Vector2(14f, -38f - index * 47f), new Vector2(430f, 90f), new Vector2(0f, 1f));
            row.Accent = CreatePanel("Role Accent", row.Root, new Color(0.2f, 0.3f, 0.5f)).GetComponent<Image>();
            SetAnchored(row.Accent.rectTransform, new Vector2(0f, .5f), new Vector2(5f, 0f), new Vector2(5f, 32f), new Vector2(0f, .5f));
            row.Identity = CreateText("Identity", row.Root, 14, TextAnchor.MiddleLeft, Color.white, true);
            row.Identity.lineSpacing = 1.1f; row.Identity.font = AscentUiFonts.Emphasis;
            // Rich text is off so a player-supplied identity string is shown as typed.
            row.Identity.supportRichText = false;
            SetAnchored(row.Identity.rectTransform, new Vector2(0f, .5f), new Vector2(16f, 0f), new Vector2(176f, 36f), new Vector2(0f, .5f));

            row.Health = CreateText("Health Label", row.Root, 13, TextAnchor.MiddleLeft, new Color(0.8f, 0.86f, 1f), true);
            SetAnchored(row.Health.rectTransform, new Vector2(0f, 1f), new Vector2(200f, -2f), new Vector2(144f, 18f), new Vector2(0f, 1f));
            RectTransform healthBar = CreatePanel("Health", row.Root, new Color(0.015f, 0.02f, 0.05f, 0.98f));
            SetAnchored(healthBar, new Vector2(0f, 1f), new Vector2(200f, -25f), new Vector2(136f, 9f), new Vector2(0f, 1f));
            row.HealthFill = CreatePanel("Health Fill", healthBar, Color.cyan).GetComponent<Image>();
            row.HealthFill.type = Image.Type.Filled; row.HealthFill.fillMethod = Image.FillMethod.Horizontal; row.HealthFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(row.HealthFill.rectTransform, 1f);

            row.Skill = CreateText("Skill Label", row.Root, 13, TextAnchor.MiddleLeft, new Color(0.8f, 0.86f, 1f), true);
            SetAnchored(row.Skill.rectTransform, new Vector2(0f, 1f), new Vector2(350f, -2f), new Vector2(180f, 18f), new Vector2(0f, 1f));
            RectTransform skillBar = CreatePanel("Skill", row.Root, new Color(0.015f, 0.02f, 0.05f, 0.98f));
            SetAnchored(skillBar, new Vector2(0f, 1f), new Vector2(350f, -25f), new Vector2(176f, 9f), new Vector2(0f, 1f));
            row.SkillFill = CreatePanel("Skill Fill", skillBar, new Color(0.45f, 0.62f, 1f)).GetComponent<Image>();
            row.SkillFill.type = Image.Type.Filled; row.SkillFill.fillMethod = Image.FillMethod.Horizontal; row.SkillFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(row.SkillFill.rectTransform, 1f);
            return row;
        }

        void LayoutPartyHud(bool showManagement = true)
        {
            // Density rises from 0 at 1440 px screen width or wider to 1 at 960 px or narrower.
            // For example, at 1200 px density is 0.5: the title becomes Lerp(15,17,.5)=16,
            // identity 15.5 rounds to 16, and health and skill labels become 15.
            float density = Mathf.Clamp01((1440f - Screen.width) / 480f);
            // With management shown, the width stays 540. Otherwise it narrows from 540 at 1280 px
            // to 458 at 960 px, so 1120 px gives t 0.5 and a width of 499.
            float width = showManagement ? 540f : Mathf.Lerp(540f, 458f, Mathf.Clamp01((1280f - Screen.width) / 320f));
            partyTitleText.fontSize = Mathf.RoundToInt(Mathf.Lerp(15f, 17f, density));
            foreach (PartyHudRow row in partyHudRows) {
                row.Identity.fontSize = Mathf.RoundToInt(Mathf.Lerp(14f, 17f, density));
                row.Health.fontSize = row.Skill.fontSize = Mathf.RoundToInt(Mathf.Lerp(13f, 17f, density));
            }
            // The value from LayoutStatusLine is used as the next free vertical offset below the
            // title, plus a 6-unit gap.
            float y = LayoutStatusLine(partyTitleText, 14f, 8f, width - 28f, 24f, 2f) + 6f;
            foreach (Button button in new[] { partyReadyButton, partyLockButton, partyTransferButton })
            {
                // The transfer button is shown to the host, or when no launcher is cached yet.
                // Ready and lock only need management to be on.
                bool visible = showManagement && (button != partyTransferButton || networkSession == null || networkSession.IsHost);
                button.gameObject.SetActive(visible);
                if (!visible) continue;
                RectTransform rect = button.GetComponent<RectTransform>();
                // Only the vertical position and height change, so each button keeps the x offset
                // set in BuildPartyPanel.
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -y); rect.sizeDelta = new Vector2(rect.sizeDelta.x, 34f);
                button.GetComponentInChildren<Text>().fontSize = 16;
            }
            // The 42-unit advance reserves the 34-unit button row plus an 8-unit gap, and it is
            // skipped when the buttons are hidden.
            if (showManagement) y += 42f;
            foreach (PartyHudRow row in partyHudRows)
            {
                // Rows deactivated elsewhere take no vertical space, so the visible rows close up
                // without gaps.
                if (!row.Root.gameObject.activeSelf) continue;
                row.Root.anchoredPosition = new Vector2(14f, -y);
                RectTransform identityRect = row.Identity.rectTransform;
                // Moving the identity label's anchors and pivot to top-left lets LayoutStatusLine
                // place it by its offset from the row's top, not its centre.
                identityRect.pivot = identityRect.anchorMin = identityRect.anchorMax = new Vector2(0f, 1f);
                // The labels below start at the identity label's returned offset plus 4. The
                // health label is placed at x 16 and the skill label at x 162.
                float identityHeight = LayoutStatusLine(row.Identity, 16f, 5f, 400f, 34f, 4f) + 4f;
                float healthLabelHeight = LayoutStatusLine(row.Health, 16f, identityHeight, 136f, 18f, 2f);
                float skillLabelHeight = LayoutStatusLine(row.Skill, 162f, identityHeight, 252f, 18f, 2f);
                // Both bars sit 3 units below whichever label ended lower, keeping the two bars
                // aligned on one line.
                float rowInner = Mathf.Max(healthLabelHeight, skillLabelHeight) + 3f;
                RectTransform healthBar = (RectTransform)row.HealthFill.transform.parent, skillBar = (RectTransform)row.SkillFill.transform.parent;
                healthBar.anchoredPosition = new Vector2(16f, -rowInner); healthBar.sizeDelta = new Vector2(136f, 9f);
                skillBar.anchoredPosition = new Vector2(162f, -rowInner); skillBar.sizeDelta = new Vector2(252f, 9f);
                // Row height is the bar offset plus 15, which covers the 9-unit bar and 6 of
                // padding. The accent strip is then kept 10 units shorter than the row.
                row.Root.sizeDelta = new Vector2(430f, rowInner + 15f);
                row.Accent.rectTransform.sizeDelta = new Vector2(5f, row.Root.sizeDelta.y - 10f);
                // Each row advances y by its own height plus a 5-unit gap, so rows of different
                // heights stack without overlap.
                y += row.Root.sizeDelta.y + 5f;
            }
            // The panel's height follows the stacked content, with 7 units of bottom padding.
            partyPanel.sizeDelta = new Vector2(width, y + 7f);
        }

        /// <summary>
        /// Pause (top -20, height 48) and settings (top -78, height 44) stack in the top-right
        /// corner. The settings button ends at -122, leaving 14 units above the party panel, which
        /// begins at -136.
        /// </summary>
        void BuildPauseButton()
        {
            pauseButton = CreateButton("Pause", safeRoot, new Color(0.1f, 0.13f, 0.22f, 0.94f), out pauseText);
            SetAnchored(pauseButton.GetComponent<RectTransform>(), Vector2.one, new Vector2(-22f, -20f), new Vector2(120f, 48f), Vector2.one);
            pauseButton.onClick.AddListener(TogglePauseMenu);
            settingsButton = CreateButton("Settings", safeRoot, new Color(0.1f, 0.13f, 0.22f, 0.94f), out Text settingsText);
            SetAnchored(settingsButton.GetComponent<RectTransform>(), Vector2.one, new Vector2(-22f, -78f), new Vector2(120f, 44f), Vector2.one);
            settingsText.text = "설정";
            settingsButton.onClick.AddListener(ToggleSettings);
        }
    }
}
