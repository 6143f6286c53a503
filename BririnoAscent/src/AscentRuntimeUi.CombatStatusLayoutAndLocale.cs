/*
 * Lays out the combat status panel, which is built from party boon chips and from health, ability,
 * wave, combo, build and event lines stacked top to bottom. Font sizes, widths and chip sizes
 * blend between a compact profile and a desktop profile chosen from the canvas scale factor.
 * UpdatePartyBoonHud decodes which boons have stacks, switches their chips on and then calls
 * LayoutCombatStatus. That method moves a downward y cursor through LayoutStatusLine, then sizes
 * the panel and places the network panel under it. The remaining public members apply preview
 * text, rerun the layout and measure pixel sizes, fits, backdrops and glyph coverage.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Hides each chip whose stack count is zero and packs the visible ones left in id order.
        /// It rebuilds PartyBoonHudMask and then reruns the layout whether or not the strip is
        /// shown, so the panel height stays correct when the boons disappear.
        /// </summary>
        void UpdatePartyBoonHud(bool combatChrome)
        {
            // With no active expedition state the code falls back to 0U, and each boon's stack
            // count is read from that value.
            uint code = NetworkExpeditionState.Active?.SpecialistPartyBoonCode ?? 0U;
            PartyBoonHudMask = 0;
            int visible = 0;
            for (int i = 0; i < PartyBoonIds.Length; i++)
            {
                int stacks = NetworkHeroBuildCodec.GetStacks(code, PartyBoonIds[i]);
                bool show = stacks > 0;
                partyBoonChips[i].gameObject.SetActive(show);
                if (!show) continue;
                // The bit index is the boon id's integer value, so an id of 3 sets bit 8.
                PartyBoonHudMask |= 1 << (int)PartyBoonIds[i];
                // This is a provisional 220 px spacing. LayoutCombatStatus moves every active chip
                // again using its own computed chip width.
                partyBoonChips[i].anchoredPosition = new Vector2(visible++ * 220f, 0f);
                // The count is cached so that LayoutCombatStatus can rebuild the label text,
                // possibly with the compact label, without decoding the code again. The cached
                // value for a hidden chip goes unused because the layout skips inactive chips.
                partyBoonDisplayedStacks[i] = stacks;
                partyBoonTexts[i].text = $"{PartyBoonLabels[i]}  ×{stacks}";
            }

            bool showBoons = combatChrome && visible > 0;
            partyBoonStrip.gameObject.SetActive(showBoons);
            LayoutCombatStatus(showBoons);
            // The observed mask is OR-accumulated below, so it equals the current mask only when
            // no boon seen earlier is missing now. The three observed flags only ever turn from
            // false to true.
            bool evidenceStale = PartyBoonHudObservedMask != PartyBoonHudMask
                || !PartyBoonHudFramingObserved || !PartyBoonHudOverlapFreeObserved
                || !PartyBoonHudLocalBuildMatchObserved;
            if (showBoons && evidenceStale)
            {
                // Rebuilds the canvases so the layout applied just above is in place before the
                // three evidence properties are sampled and folded into the observed flags.
                Canvas.ForceUpdateCanvases();
                PartyBoonHudObservedMask |= PartyBoonHudMask;
                PartyBoonHudFramingObserved |= PartyBoonHudFramed;
                PartyBoonHudOverlapFreeObserved |= PartyBoonHudChipsOverlapFree;
                PartyBoonHudLocalBuildMatchObserved |= PartyBoonHudMatchesLocalBuild;
            }
        }

        /// <summary>
        /// The y values are distances down from the panel top, so each position is set as -y. Each
        /// LayoutStatusLine call returns the bottom edge of its line, and a fixed gap is added
        /// before the next line.
        /// </summary>
        void LayoutCombatStatus(bool showBoons)
        {
            Canvas canvas = healthText.canvas != null ? healthText.canvas : healthText.GetComponentInParent<Canvas>(true);
            // The scale is floored at 0.1. If no canvas is found, 1 is used.
            float scale = canvas != null ? Mathf.Max(.1f, canvas.scaleFactor) : 1f;
            // The blend is always 0 on mobile. Elsewhere it rises as the scale factor drops: scale
            // 1 gives (0.85-1)/0.35 clamped to 0, scale 0.675 gives 0.5, and scale 0.5 or lower
            // gives 1.
            float desktopBlend = !Application.isMobilePlatform ? Mathf.Clamp01((.85f - scale) / .35f) : 0f;
            float panelWidth = Mathf.Lerp(690f, 900f, desktopBlend);
            float contentWidth = panelWidth - 40f;
            // The health column gets half of the width added above 690. At blend 1 the panel is
            // 900 wide, health is 435, the side column starts at 470 and is 408 wide. At blend 0
            // those values are 690, 330, 365 and 303.
            float healthWidth = 330f + (panelWidth - 690f) * .5f;
            float sideLeft = healthWidth + 35f;
            float sideWidth = panelWidth - sideLeft - 22f;

            // Each font size is interpolated linearly and rounded, so blend 0 gives the smaller
            // first value and blend 1 gives the second.
            titleText.fontSize = Mathf.RoundToInt(Mathf.Lerp(18f, 28f, desktopBlend));
            healthText.fontSize = Mathf.RoundToInt(Mathf.Lerp(20f, 32f, desktopBlend));
            abilityText.fontSize = Mathf.RoundToInt(Mathf.Lerp(18f, 28f, desktopBlend));
            combatEventText.fontSize = Mathf.RoundToInt(Mathf.Lerp(17f, 28f, desktopBlend));
            statusText.fontSize = Mathf.RoundToInt(Mathf.Lerp(18f, 28f, desktopBlend));
            waveText.fontSize = Mathf.RoundToInt(Mathf.Lerp(16f, 30f, desktopBlend));
            comboText.fontSize = Mathf.RoundToInt(Mathf.Lerp(14f, 24f, desktopBlend));
            buildText.fontSize = Mathf.RoundToInt(Mathf.Lerp(16f, 28f, desktopBlend));

            float chipHeight = Mathf.Lerp(28f, 48f, desktopBlend);
            float chipWidth = Mathf.Lerp(210f, 260f, desktopBlend);
            partyBoonStrip.sizeDelta = new Vector2(Mathf.Lerp(650f, 800f, desktopBlend), chipHeight);
            int placed = 0;
            for (int i = 0; i < partyBoonChips.Length; i++)
            {
                if (!partyBoonChips[i].gameObject.activeSelf) continue;
                partyBoonChips[i].sizeDelta = new Vector2(chipWidth, chipHeight);
                // Chips are spaced at their width plus 10. At blend 0 three chips 210 wide sit at
                // 0, 220 and 440 and end at 650, which is the strip width. At blend 1, chips 260
                // wide end at 800, which again matches the strip.
                partyBoonChips[i].anchoredPosition = new Vector2(placed++ * (chipWidth + 10f), 0f);
                partyBoonAccents[i].rectTransform.sizeDelta = new Vector2(5f, chipHeight);
                partyBoonTexts[i].fontSize = Mathf.RoundToInt(Mathf.Lerp(14f, 28f, desktopBlend));
                // Above a blend of 0.35 the compact labels replace the full ones, since the chip
                // font grows faster than the chip width.
                string label = desktopBlend > .35f ? CompactPartyBoonLabels[i] : PartyBoonLabels[i];
                partyBoonTexts[i].text = $"{label}  ×{partyBoonDisplayedStacks[i]}";
            }

            // Applies only when the blend is above 0. If the health text wants more room than its
            // column, health and its bar span the full content width and the side column moves
            // below the bar.
            bool stackHealth = desktopBlend > 0f && healthText.preferredWidth > healthWidth;
            // The status line goes first, at a top of 12 with a minimum height of 28.
            float y = LayoutStatusLine(statusText, 18f, 12f, contentWidth, 28f, 2f) + 3f;
            float healthBottom = LayoutStatusLine(healthText, 18f, y, stackHealth ? contentWidth : healthWidth, 24f, 2f) + 4f;
            // The bar is the parent of the fill image. It takes the health column width and sits
            // directly under the health text.
            RectTransform healthBar = (RectTransform)healthFill.transform.parent;
            healthBar.sizeDelta = new Vector2(stackHealth ? contentWidth : healthWidth, healthBar.sizeDelta.y);
            healthBar.anchoredPosition = new Vector2(18f, -healthBottom);
            // healthBottom now includes the bar, which is what the ability block and the stacked
            // side column measure from.
            healthBottom += healthBar.sizeDelta.y;

            // By default the side column (combo, then wave) starts level with the health text, to
            // the right of it.
            float sideTop = y;
            if (stackHealth)
            {
                sideTop = healthBottom + 6f;
                sideLeft = 18f;
                sideWidth = contentWidth;
            }
            // The combo text is placed first. The combo root sits under it, and the cursor then
            // moves past the root's own height.
            if (comboRoot.gameObject.activeSelf)
            {
                sideTop = LayoutStatusLine(comboText, sideLeft, sideTop, sideWidth, 18f, 2f) + 2f;
                comboRoot.anchoredPosition = new Vector2(sideLeft, -sideTop);
                sideTop += comboRoot.sizeDelta.y + 4f;
            }

            // When the wave line is wider than the side column, only its first separator becomes a
            // line break. The replacement is written back into waveText.text, so it persists.
            const string waveSeparator = "  ·  ";
            int split = waveText.text.IndexOf(waveSeparator, StringComparison.Ordinal);
            if (split >= 0 && waveText.preferredWidth > sideWidth)
                waveText.text = waveText.text.Substring(0, split) + "\n" + waveText.text.Substring(split + waveSeparator.Length);
            float waveBottom = LayoutStatusLine(waveText, sideLeft, sideTop, sideWidth, 24f, 2f);

            // The ability line starts 8 px below whichever column ends lower, the health column or
            // the side column.
            float abilityTop = Mathf.Max(healthBottom, waveBottom) + 8f;
            float abilityBottom = LayoutStatusLine(abilityText, 18f, abilityTop, contentWidth, 26f, 2f) + 6f;
            y = abilityBottom;
            // On desktop-leaning layouts without stacked health, this tries the ability line in
            // the left column under the health bar. The trial moves and resizes abilityText, so a
            // failed trial must lay the line out full width again.
            if (desktopBlend > .35f && !stackHealth)
            {
                float besideHealth = LayoutStatusLine(abilityText, 18f, healthBottom + 6f, healthWidth, 26f, 2f);
                float besideBottom = Mathf.Max(besideHealth, waveBottom) + 8f;
                // The trial is kept only if it saves more than 4 px. With a full-width bottom of
                // 200 and a trial bottom of 184, 188 < 200, so the trial wins.
                if (besideBottom + 4f < abilityBottom) y = besideBottom;
                else LayoutStatusLine(abilityText, 18f, abilityTop, contentWidth, 26f, 2f);
            }

            // The strip is always positioned at the cursor, but the cursor moves past it only
            // while it is shown.
            partyBoonStrip.anchoredPosition = new Vector2(18f, -y);
            if (showBoons) y += partyBoonStrip.sizeDelta.y + 6f;
            if (buildText.gameObject.activeSelf) y = LayoutStatusLine(buildText, 18f, y, contentWidth, 25f, 2f) + 4f;
            y = LayoutStatusLine(combatEventText, 18f, y, contentWidth, 22f, 2f) + 10f;
            // The panel height is the cursor after the event line plus 10 px of padding.
            statusPanel.sizeDelta = new Vector2(panelWidth, y);
            // The network panel is placed 10 px below a panel height offset by 20. When the status
            // panel is inactive it falls back to a fixed -18.
            if (networkPanel != null)
                networkPanel.anchoredPosition = new Vector2(22f, statusPanel.gameObject.activeInHierarchy ? -20f - y - 10f : -18f);
        }

        /// <summary>
        /// Lays out one text line: wrapping on, width fixed, height fitted to the wrapped text, and
        /// the bottom edge returned. For example, a preferred height of 41.3 with padding 2 gives
        /// ceil(43.3) = 44, which is above a minimum of 24, so a top of 100 returns 144.
        /// </summary>
        static float LayoutStatusLine(Text text, float left, float top, float width, float minimumHeight, float heightPadding = 2f)
        {
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            RectTransform rect = text.rectTransform;
            // The width is set before reading preferredHeight because the wrapped height depends
            // on the width.
            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
            float height = Mathf.Max(minimumHeight, Mathf.Ceil(text.preferredHeight + heightPadding));
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(left, -top);
            return top + height;
        }

        public int DevelopmentCombatGuideAppliedFrame { get; private set; }

        public LocalizedUiText DevelopmentCombatGuideLabel => guideText as LocalizedUiText;

        /// <summary>
        /// Temporarily applies the given guide and forces a canvas rebuild, then judges
        /// readability. A hidden guide returns false with "not-visible". Compact mode is chosen
        /// when the scale is below 0.75.
        /// </summary>
        public bool DevelopmentPreviewReviveGuide(string guide, out string diagnostic)
        {
            diagnostic = "not-visible";
            if (guideText == null || !guideText.gameObject.activeInHierarchy) return false;
            float scale = Mathf.Max(.1f, guideText.canvas.scaleFactor);
            bool compact = scale < .75f;
            // Snapshots everything the layout call may change. The finally block puts it back even
            // if measuring throws.
            string originalText = guideText.text;
            int originalFont = guideText.fontSize;
            HorizontalWrapMode originalOverflow = guideText.horizontalOverflow;
            Vector2 originalTextSize = guideText.rectTransform.sizeDelta;
            Vector2 originalBackdropSize = compactGuideBackdrop.rectTransform.sizeDelta;
            bool originalBackdropActive = compactGuideBackdrop.gameObject.activeSelf;
            Vector2 originalReservationSize = fullGuideReservation.sizeDelta;
            bool originalReservationActive = fullGuideReservation.gameObject.activeSelf;
            try
            {
                ApplyCombatGuideLayout(guide, compact, scale);
                Canvas.ForceUpdateCanvases();
                LocalizedUiText localizedGuide = guideText as LocalizedUiText;
                // The label's mesh must have been built from exactly this guide and must show its
                // current rendered text. Otherwise the measurements would describe stale geometry.
                bool exactMesh = localizedGuide != null && localizedGuide.DevelopmentMeshCanonical == guide
                    && localizedGuide.DevelopmentMeshRendered == localizedGuide.RenderedText;
                // A full (non-compact) guide must also fit within the safe area width minus a 20
                // px margin. A compact guide relies on wrapping and the backdrop checks instead.
                bool readable = DevelopmentCombatGuideReadable && exactMesh && localizedGuide.cachedTextGenerator.vertexCount > 0
                    && (compact || guideText.preferredWidth <= safeRoot.rect.width - 20f);
                // Numbers use the round-trip R format, and newlines in the rendered text are shown
                // as | so the diagnostic stays on one line.
                diagnostic = $"compact={compact} readable={readable} scale={scale:R} "
                    + $"preferredWidth={guideText.preferredWidth:R} safeWidth={safeRoot.rect.width:R} "
                    + $"preferredHeight={guideText.preferredHeight:R} height={guideText.rectTransform.rect.height:R} "
                    + $"visibleChars={localizedGuide?.cachedTextGenerator.characterCountVisible} "
                    + $"rendered={localizedGuide?.RenderedText.Replace('\n', '|')}";
                return readable;
            }
            finally
            {
                guideText.text = originalText;
                guideText.fontSize = originalFont;
                guideText.horizontalOverflow = originalOverflow;
                guideText.rectTransform.sizeDelta = originalTextSize;
                compactGuideBackdrop.rectTransform.sizeDelta = originalBackdropSize;
                compactGuideBackdrop.gameObject.SetActive(originalBackdropActive);
                fullGuideReservation.sizeDelta = originalReservationSize;
                fullGuideReservation.gameObject.SetActive(originalReservationActive);
            }
        }

        /// <summary>
        /// Returns true with "not-compact" at scales of 0.75 and above. Otherwise it lays out the
        /// compact guide under each prompt scheme, then under an extra line, and returns true only
        /// if every case reads.
        /// </summary>
        public bool DevelopmentCompactCombatGuideProfilesReadable(out string diagnostic)
        {
            diagnostic = "not-visible";
            if (guideText == null || !guideText.gameObject.activeInHierarchy) return false;
            float scale = guideText.canvas != null ? Mathf.Max(.1f, guideText.canvas.scaleFactor) : 1f;
            if (scale >= .75f) { diagnostic = "not-compact"; return true; }

            string originalText = guideText.text;
            int originalFont = guideText.fontSize;
            HorizontalWrapMode originalOverflow = guideText.horizontalOverflow;
            Vector2 originalTextSize = guideText.rectTransform.sizeDelta;
            Vector2 originalBackdropSize = compactGuideBackdrop.rectTransform.sizeDelta;
            bool originalBackdropActive = compactGuideBackdrop.gameObject.activeSelf;
            bool all = true;
            var report = new System.Text.StringBuilder();
            try
            {
                foreach (InputPromptScheme scheme in new[] { InputPromptScheme.KeyboardMouse, InputPromptScheme.Xbox, InputPromptScheme.PlayStation, InputPromptScheme.SteamDeck })
                {
                    // The callback runs while the scheme override is active, so the compact guide
                    // string is produced for that scheme's prompts.
                    bool ready = PcGamepadSupport.DevelopmentWithPromptScheme(scheme, () =>
                    {
                        ApplyCombatGuideLayout(PcGamepadSupport.CompactCombatGuide, true, scale);
                        return DevelopmentCombatGuideReadable;
                    });
                    if (report.Length > 0) report.Append(' ');
                    // Each entry reads like Xbox=True(60/64), meaning readiness followed by the
                    // preferred height over the actual rect height, both rounded up.
                    report.Append(scheme).Append('=').Append(ready).Append('(')
                        .Append(Mathf.CeilToInt(guideText.preferredHeight)).Append('/')
                        .Append(Mathf.CeilToInt(guideText.rectTransform.rect.height)).Append(')');
                    all &= ready;
                }

                // An extra line makes the guide taller. It passes only if the rect grows past 72
                // px and the guide still reads.
                ApplyCombatGuideLayout(PcGamepadSupport.CompactCombatGuide + "\n변경한 키 설정을 확인하세요", true, scale);
                bool expandedReady = guideText.rectTransform.rect.height > 72f
                    && DevelopmentCombatGuideReadable;
                report.Append(" Expanded=").Append(expandedReady).Append('(')
                    .Append(Mathf.CeilToInt(guideText.preferredHeight)).Append('/')
                    .Append(Mathf.CeilToInt(guideText.rectTransform.rect.height)).Append(')');
                all &= expandedReady;
            }
            finally
            {
                // Restores the text, font, wrap mode, text size and backdrop state captured before
                // the scheme loop.
                guideText.text = originalText;
                guideText.fontSize = originalFont;
                guideText.horizontalOverflow = originalOverflow;
                guideText.rectTransform.sizeDelta = originalTextSize;
                compactGuideBackdrop.rectTransform.sizeDelta = originalBackdropSize;
                compactGuideBackdrop.gameObject.SetActive(originalBackdropActive);
            }
            diagnostic = report.ToString();
            return all;
        }

        /// <summary>
        /// A missing or hidden guide counts as readable. A visible guide fails when it has no
        /// canvas, when its pixel size is below 13.9, or when its text needs more than 1 px beyond
        /// its rect height. For example, font 18 at scale 0.8 gives 14.4 px and passes, while at
        /// scale 0.75 it gives 13.5 and fails. The negated &gt;= comparisons also fail on NaN.
        /// </summary>
        public bool DevelopmentCombatGuideReadable
        {
            get
            {
                if (guideText == null || !guideText.gameObject.activeInHierarchy) return true;
                if (guideText.canvas == null || !(guideText.fontSize * guideText.canvas.scaleFactor >= 13.9f)
                    || !(guideText.preferredHeight <= guideText.rectTransform.rect.height + 1f)) return false;
                // Unwrapped guides pass at this point. For wrapped ones the backdrop needs
                // preferredWidth+28, capped at 1000, and preferredHeight+14, each with 1 px of
                // slack. A text 600 wide needs a backdrop of at least 627, and a text 1200 wide
                // needs at least 999.
                if (guideText.horizontalOverflow != HorizontalWrapMode.Wrap) return true;
                // Wrapped guides need an active, opaque, non-interactive backdrop
                // large enough to contain the rendered text.
                return compactGuideBackdrop != null
                    && compactGuideBackdrop.gameObject.activeInHierarchy
                    && !compactGuideBackdrop.raycastTarget
                    && compactGuideBackdrop.color.a >= .8f
                    && compactGuideBackdrop.rectTransform.rect.width + 1f >= Mathf.Min(1000f, guideText.preferredWidth + 28f)
                    && compactGuideBackdrop.rectTransform.rect.height + 1f >= guideText.preferredHeight + 14f;
            }
        }

        /// <summary>
        /// Returns 0 when the build text or its canvas is missing. Otherwise it returns the font
        /// size times the scale factor.
        /// </summary>
        public float DevelopmentBuildStatusPixelSize => buildText == null || buildText.canvas == null ? 0 : buildText.fontSize * buildText.canvas.scaleFactor;
        /// <summary>
        /// The strip itself must be active. Inactive chip texts pass, and each active one needs
        /// 13.9 px and must fit its rect within 1 px in both directions.
        /// </summary>
        public bool DevelopmentPartyBoonTextReadable => partyBoonStrip != null && partyBoonStrip.gameObject.activeInHierarchy
            && Array.TrueForAll(partyBoonTexts, text => !text.gameObject.activeInHierarchy || (text.canvas != null
                && text.fontSize * text.canvas.scaleFactor >= 13.9f
                && text.preferredWidth <= text.rectTransform.rect.width + 1f
                && text.preferredHeight <= text.rectTransform.rect.height + 1f));

        /// <summary>
        /// The pixel size uses scale 0 when there is no canvas. The line count is the number of
        /// newline-separated segments.
        /// </summary>
        public string DevelopmentCombatGuideDiagnostic => guideText == null ? "missing" :
            $"visible={guideText.gameObject.activeInHierarchy},pixels={guideText.fontSize * (guideText.canvas != null ? guideText.canvas.scaleFactor : 0):0.0},preferred={guideText.preferredHeight:0.0},height={guideText.rectTransform.rect.height:0.0},lines={guideText.text.Split('\n').Length}";

        public bool DevelopmentCoreStatusReadable => statusText.fontSize * statusText.canvas.scaleFactor >= 13.9f && waveText.fontSize * waveText.canvas.scaleFactor >= 13.9f;
        public string DevelopmentCoreStatusPixelSizes => $"status={statusText.fontSize * statusText.canvas.scaleFactor:0.0},wave={waveText.fontSize * waveText.canvas.scaleFactor:0.0}";
        /// <summary>
        /// Health has a higher bar than the other lines, 15.9 px, while ability and event lines
        /// need 13.9 px.
        /// </summary>
        public bool DevelopmentCriticalStatusReadable => healthText.fontSize * healthText.canvas.scaleFactor >= 15.9f
            && abilityText.fontSize * abilityText.canvas.scaleFactor >= 13.9f
            && combatEventText.fontSize * combatEventText.canvas.scaleFactor >= 13.9f;

        /// <summary>
        /// State 2 and state 1 each switch on different flags passed to the text builders. The
        /// layout is then rerun with the current strip visibility so the new text is measured.
        /// </summary>
        public void DevelopmentPreviewStatusReadability(int state)
        {
            healthText.text = CombatHudText.Health(155f, 155f, state == 2, .65f, true, 24f);
            abilityText.text = CombatHudText.Abilities("AEGIS PULSE", 3f, 8f, state == 2,
                state == 1, .2f, false, 0f, true, HeroRoleId.Bram, false, false);
            combatEventText.text = "[브람 대상 룬] 루미 차단 · 피해 없음";
            combatEventText.color = Color.white;
            LayoutCombatStatus(partyBoonStrip.gameObject.activeSelf);
        }

        public static string DevelopmentRoleSynergyCharge(byte mask, float remaining) =>
            CombatHudText.RoleSynergyCharge(mask, remaining);

        /// <summary>
        /// Builds 26 strings. Indices 0–9 are 5 command labels (one of them built from the value
        /// 255) times 2 cooldowns. Index 10 is the triple-link line and index 11 is the combo line.
        /// Indices 12–25 are role masks 1–7, each with 2 remaining times.
        /// </summary>
        public static string[] DevelopmentCombatCommandLocaleSamples()
        {
            var samples = new List<string>();
            string[] commands =
            {
                CombatHudText.PartyCommand(NetworkPartyCommandKind.Focus, false),
                CombatHudText.PartyCommand(NetworkPartyCommandKind.Rally, false),
                CombatHudText.PartyCommand(NetworkPartyCommandKind.Evade, false),
                CombatHudText.PartyCommand(NetworkPartyCommandKind.Focus, true),
                CombatHudText.PartyCommand((NetworkPartyCommandKind)255, false)
            };
            string[] cooldowns = { "0.1", "12.3" };
            foreach (string command in commands)
                foreach (string cooldown in cooldowns) samples.Add($"명령 {command} {cooldown}초");
            samples.Add("삼중 연계 발동 · LUMI + BRAM + NOX");
            samples.Add("연속 공격 3/3  ·  1.2초");
            for (byte roles = 1; roles <= 7; roles++)
                foreach (float remaining in new[] { .1f, 12.3f }) samples.Add(CombatHudText.RoleSynergyCharge(roles, remaining));
            return samples.ToArray();
        }

        public void DevelopmentPreviewCombatCommandLocale(int sample)
        {
            string value = DevelopmentCombatCommandLocaleSamples()[sample];
            // Sample 11 is the combo string, so the wave text keeps only its header row and the
            // ability line shows a bonus sample instead. Every other sample becomes a second wave
            // row.
            waveText.text = "균열 격돌  ·  남은 적 12   정예 3   연계 99" + (sample == 11 ? string.Empty : "\n" + value);
            comboText.text = "연속 공격 3/3  ·  1.2초";
            if (sample == 11) abilityText.text = DevelopmentCombatBonusLocaleSamples()[1];
            comboText.gameObject.SetActive(true);
            comboRoot.gameObject.SetActive(true);
            LayoutCombatStatus(partyBoonStrip.gameObject.activeSelf);
            Canvas.ForceUpdateCanvases();
            // A second pass after the canvas rebuild lets the wave wrap and the side column use
            // updated preferred sizes.
            LayoutCombatStatus(partyBoonStrip.gameObject.activeSelf);
        }

        /// <summary>
        /// Wave and combo texts must be active localized labels. Their numbers must survive
        /// rendering unchanged, every non-space glyph must exist, all characters must be visible,
        /// and the text must fit its height. Sample content and the shared status checks are then
        /// added.
        /// </summary>
        public bool DevelopmentCombatCommandLocaleReady(int sample, out string detail)
        {
            string value = DevelopmentCombatCommandLocaleSamples()[sample];
            bool ready = true;
            var evidence = new List<string>();
            foreach (Text candidate in new[] { waveText, comboText })
            {
                LocalizedUiText label = candidate as LocalizedUiText;
                if (label == null || !label.gameObject.activeInHierarchy) { ready = false; continue; }
                string logical = label.text, rendered = label.RenderedText;
                // Matches integers and decimals, so "12.3" counts as one number and "3/3" as two.
                // The rendered text must list the same values in the same order.
                var sourceNumbers = System.Text.RegularExpressions.Regex.Matches(logical, @"\d+(?:\.\d+)?");
                var renderedNumbers = System.Text.RegularExpressions.Regex.Matches(rendered, @"\d+(?:\.\d+)?");
                bool numbers = sourceNumbers.Count == renderedNumbers.Count;
                for (int i = 0; numbers && i < sourceNumbers.Count; i++) numbers &= sourceNumbers[i].Value == renderedNumbers[i].Value;
                int missing = 0;
                // Asks the font to put these characters in its texture before each character is
                // checked with HasCharacter.
                label.font.RequestCharactersInTexture(rendered, label.fontSize, label.fontStyle);
                foreach (char c in rendered) if (!char.IsWhiteSpace(c) && !char.IsControl(c) && !label.font.HasCharacter(c)) missing++;
                ready &= numbers && missing == 0 && label.text == logical
                    && (GameLocalization.Current == GameLanguage.Korean || !GameLocalization.HasHangul(rendered))
                    && label.cachedTextGenerator.characterCountVisible == rendered.Length
                    // Hard evidence: every rendered row fits its allocated height.
                    && label.preferredHeight <= label.rectTransform.rect.height + .5f;
                evidence.Add(rendered.Replace('\n', '|'));
            }
            // Sample 11 must equal the combo text exactly, while other samples only need to appear
            // in the wave text. The combo line has a lower floor of 11.9 px.
            ready &= (sample == 11 ? comboText.text == value : waveText.text.Contains(value))
                && DevelopmentCombatStatusRenderedGlyphsReady(out string glyphDetail)
                && DevelopmentCoreStatusReadable
                && comboText.fontSize * comboText.canvas.scaleFactor >= 11.9f
                && DevelopmentCombatStatusTextFits(out _, out _);
            // The rendered rows are joined with || and newlines become |. The two fixture flags
            // are fixed literals.
            detail = $"language={GameLocalization.Code(GameLocalization.Current)} sample={sample} "
                + $"rendered=[{string.Join(" || ", evidence)}] textOnlyFixture=True "
                + $"actualCommandIssued=False passed={ready}";
            return ready;
        }

        /// <summary>
        /// Index 1, the Nox ability line, is what the command preview shows for sample 11.
        /// </summary>
        public static string[] DevelopmentCombatBonusLocaleSamples() => new[]
        {
            CombatHudText.Abilities("수호 파동", 3f, 8f, false, false, 0f, false, 0f, true, HeroRoleId.Bram, false, false),
            CombatHudText.Abilities("균열 룬", 3f, 8f, false, false, 0f, false, 0f, true, HeroRoleId.Nox, false, false),
        };

        /// <summary>
        /// Checks the five status texts in order, skipping inactive or empty ones. It returns at
        /// the first failure, whether non-localized, untranslated or missing a glyph, and reports
        /// the glyph as its integer code point.
        /// </summary>
        public bool DevelopmentCombatStatusRenderedGlyphsReady(out string detail)
        {
            detail = string.Empty;
            foreach (Text text in new[] { healthText, abilityText, comboText, waveText, combatEventText })
            {
                if (!text.gameObject.activeInHierarchy || string.IsNullOrEmpty(text.text)) continue;
                if (text is not LocalizedUiText label) { detail = text.name + ": not localized"; return false; }
                string rendered = label.RenderedText;
                label.font.RequestCharactersInTexture(rendered, label.fontSize, label.fontStyle);
                // Outside Korean, any Hangul left in the rendered text counts as untranslated.
                if (GameLocalization.Current != GameLanguage.Korean && GameLocalization.HasHangul(rendered))
                { detail = text.name + ": untranslated " + rendered; return false; }
                foreach (char c in rendered)
                    if (!char.IsWhiteSpace(c) && !char.IsControl(c) && !label.font.HasCharacter(c))
                    { detail = text.name + ": missing glyph " + (int)c; return false; }
            }
            detail = "rendered locale glyphs ready"; return true;
        }

        public void DevelopmentPreviewCombatKorean(string health, string ability)
        {
            healthText.text = health;
            abilityText.text = ability;
            LayoutCombatStatus(partyBoonStrip.gameObject.activeSelf);
        }

        /// <summary>
        /// Scenario 2 downs every row and scenario 1 downs the first two. Scenario 3 mixes a short
        /// protection, an interruption and a plain marker. Scenario 4 uses overlong names, an
        /// interrupted marker and a long rescue title. Only scenario 0 passes true for the
        /// second-to-last flag group.
        /// </summary>
        public void DevelopmentPreviewPartyKorean(int scenario)
        {
            partyPanel.gameObject.SetActive(true);
            partyTitleText.text = scenario == 4
                ? "구조자 복귀 대기 · 긴이름의구조자테스트 · 12.0초 // 협동 파티 3/3 · 로컬 표시 검사"
                : "협동 파티 3/3 · 로컬 표시 검사";
            partyReadyText.text = "준비 완료 ✓";
            partyLockText.text = "방 잠그기";
            partyTransferText.text = "방장 위임";
            partyReadyButton.gameObject.SetActive(true);
            partyLockButton.gameObject.SetActive(true);
            partyTransferButton.gameObject.SetActive(true);
            for (int i = 0; i < partyHudRows.Length; i++)
            {
                partyHudRows[i].Root.gameObject.SetActive(true);
                // Row i uses catalog role i, so the catalog needs at least as many roles as there
                // are rows.
                HeroRoleDefinition role = HeroRoleCatalog.All[i];
                // Standing members show protection or interruption markers;
                // downed members show the recovery readout.
                bool downed = scenario == 2 || (scenario == 1 && i < 2);
                string detail = downed
                    ? PartyHudText.Downed(.37f, 24f, i == 0 ? "함께하는구조자긴이름테스트" : string.Empty)
                    : (scenario == 3 ? (i == 0 ? CombatHudText.Protection(.2f) : i == 1 ? PartyHudText.Interrupted("HIT") : "방어막") : scenario == 4 ? PartyHudText.Interrupted("MOVED") : CombatHudText.Protection(2f));
                PresentPartyHudMember(partyHudRows[i], role,
                    scenario == 4 ? "가나다라마바사아자차카타파하가나다라마바사아자차카타파하" : "테스터 " + (i + 1),
                    detail, !downed, i == 0,
                    downed, downed ? 0f : role.MaxHealth, role.MaxHealth,
                    scenario == 0, 12f, 15f);
            }
            LayoutPartyHud(true);
            RefreshPartyEncounterAvoidance();
            // Kick button i lines up with row i+1 and sits 5 px lower, so the rows need to
            // outnumber the kick buttons by at least one.
            for (int i = 0; i < partyKickButtons.Length; i++)
            {
                partyKickButtons[i].gameObject.SetActive(true);
                var rectTransform = partyKickButtons[i].GetComponent<RectTransform>();
                rectTransform.anchoredPosition = new Vector2(-12f, partyHudRows[i + 1].Root.anchoredPosition.y - 5f);
            }
        }
        public void DevelopmentRefreshPartyEncounterLayout() => RefreshPartyEncounterAvoidance();

        /// <summary>
        /// Switches the party HUD to its combat arrangement, hides every kick button and then
        /// reruns the encounter avoidance pass.
        /// </summary>
        public void DevelopmentPreviewPartyCombatLayout()
        {
            LayoutPartyHud(false);
            foreach (Button button in partyKickButtons) button.gameObject.SetActive(false);
            RefreshPartyEncounterAvoidance();
        }
    }
}
