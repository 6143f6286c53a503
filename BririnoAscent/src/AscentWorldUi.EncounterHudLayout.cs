/*
 * Lays out the encounter HUD column (boss panel, objective panel and sweep-safety panel) and the
 * combat announcement caption so they stay clear of the combat status HUD and of each other.
 * LayoutEncounterHud picks a sideways shift and a downward shift for the column. When a discrete
 * announcement is showing, it calls LayoutCombatNoticeAnnouncement, which sizes and places the
 * caption and returns its bottom edge so the column can sit below it. Preview setters store fixed
 * copy that the Present methods write into the HUD before running layout. The Ready, Separated and
 * Checks members then measure the result against safeRoot and report pass flags with detail
 * strings.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Y values are offsets from the top of safeRoot. The boss panel's top sits at -68, the
        /// objective panel 18 below the boss panel, and the sweep panel 24 below the objective
        /// panel. Example: boss visible with height 50 gives objectiveY = -68 - 50 - 18 = -136; an
        /// objective height of 40 then gives sweepY = -176.
        /// </summary>
        private void LayoutEncounterHud()
        {
            float stackShift = 0f;
            float contentShift = 0f;
            bool bossIsVisible = bossPanel.gameObject.activeInHierarchy;
            float objectiveY = bossIsVisible ? -68f - bossPanel.rect.height - 18f : -68f;
            float sweepY = objectiveY - objectivePanel.rect.height;
            // The column is only moved when the combat status HUD yields a rect; otherwise both
            // shifts stay 0 and the column stays centred at the default heights.
            if (TryHudRect(combatStatusHud, out Rect combatStatusRect, 8f))
            {
                float stackWidth = bossIsVisible
                    ? Mathf.Max(bossPanel.rect.width, objectivePanel.rect.width)
                    : objectivePanel.rect.width;
                // Candidate box for the centred column in safeRoot space, padded by 8 on every
                // side. It spans x from -width/2 to +width/2 and y from sweepY up to -68, with
                // yMax added to convert from top-relative offsets. Example: sweepY -176 gives a
                // height of -68 + 176 + 16 = 124.
                Rect candidate = new Rect(-stackWidth * .5f - 8f,
                    safeRoot.rect.yMax + sweepY - 8f,
                    stackWidth + 16f,
                    -68f - sweepY + 16f);
                if (candidate.Overlaps(combatStatusRect))
                {
                    // Centre the column so its left edge lands 16 right of the status HUD's right
                    // edge. Max(0) stops this from ever moving the column left of centre.
                    stackShift = Mathf.Max(0f, combatStatusRect.xMax + 16f + stackWidth * .5f);
                    // The column's right edge would come within 160 of the safe area's right side,
                    // so sliding it sideways alone is not enough.
                    if (stackShift + stackWidth * .5f > safeRoot.rect.xMax - 160f)
                    {
                        // On mobile, the column's left edge is aligned with the status HUD's left
                        // edge, capped so its right edge stays 160 inside the safe area. On other
                        // platforms the column is recentred instead.
                        stackShift = Application.isMobilePlatform
                            ? Mathf.Min(combatStatusRect.xMin + stackWidth * .5f,
                                safeRoot.rect.xMax - 160f - stackWidth * .5f)
                            : 0f;
                        // Push the column down so the boss panel's top sits 16 below the status
                        // HUD's bottom. Min(0) allows only downward movement, and the result stays
                        // 0 if the status HUD already ends above -68.
                        contentShift = Mathf.Min(0f,
                            combatStatusRect.yMin - 16f - (safeRoot.rect.yMax - 68f));
                    }
                }
            }
            // Announcements that take over the caption. Party command and entry protection notices
            // count only off mobile, so on mobile they never push the column down.
            bool hasDiscreteAnnouncement = BossAttackWarningActive
                || GenericBossArrivalNoticeActive || BossOutcomeNoticeActive
                || SpecialistArrivalTitleActive
                || SpecialistPhaseTitleActive || SpecialistPurificationTitleActive
                || ((!Application.isMobilePlatform && PartyCommandNoticeActive)
                    || (!Application.isMobilePlatform && EntryProtectionNoticeActive));
            if (hasDiscreteAnnouncement)
            {
                // The caption has to be laid out first because its returned bottom edge decides
                // how far the column must drop.
                float announcementBottomY = LayoutCombatNoticeAnnouncement();
                // Drop the column so the boss panel's top is 18 below the caption's bottom,
                // keeping any deeper drop already chosen. Example: a caption bottom at -80 gives
                // -80 - 18 + 68 = -30, so the boss panel's top moves to -98.
                contentShift = Mathf.Min(contentShift,
                    announcementBottomY - 18f - -68f);
            }
            // All three panels share stackShift and contentShift, so they move together as one
            // column and keep their spacing.
            bossPanel.anchoredPosition = new Vector2(stackShift,
                -68f + contentShift);
            objectivePanel.anchoredPosition = new Vector2(stackShift,
                objectiveY + contentShift);
            bossPrismSweepSafetyLostPanel.anchoredPosition = new Vector2(stackShift,
                sweepY - 24f + contentShift);
        }

        /// <summary>
        /// Off mobile, font size is ceil(16 / canvas scale) clamped to 22..32, aiming at about 16
        /// on-screen pixels. Example: scale 0.5 gives 32, while scale 1 gives 16 and is raised to
        /// 22. Mobile keeps whatever size is already set.
        /// </summary>
        private float LayoutCombatNoticeAnnouncement()
        {
            if (!Application.isMobilePlatform)
                announcement.fontSize = Mathf.Clamp(
                    Mathf.CeilToInt(16f / EncounterCanvasScale), 22, 32);
            // By default the caption starts 18 inside the safe left edge and 22 below the safe
            // top. Its right edge is always 160 inside the safe right edge.
            float announcementLeft = safeRoot.rect.xMin + 18f;
            float announcementTop = -22f;
            if (TryHudRect(combatStatusHud, out Rect combatStatusRect, 8f))
            {
                float announcementRight = safeRoot.rect.xMax - 160f;
                announcementLeft = Mathf.Max(announcementLeft, combatStatusRect.xMax + 16f);
                // If fewer than 420 units are left beside the status HUD, the caption goes back to
                // the full-width left edge and drops to 16 below the status HUD. Min keeps that
                // drop from ever raising it above -22.
                if (announcementRight - announcementLeft < 420f)
                {
                    announcementLeft = safeRoot.rect.xMin + 18f;
                    announcementTop = Mathf.Min(announcementTop,
                        combatStatusRect.yMin - safeRoot.rect.yMax - 16f);
                }
            }
            // Max(1) keeps the width positive even when the left edge has passed the right limit.
            float announcementWidth = Mathf.Max(1f,
                safeRoot.rect.xMax - 160f - announcementLeft);
            // The width is applied first, with a provisional height of 42, so that preferredHeight
            // is measured for text wrapped at that width.
            announcement.horizontalOverflow = HorizontalWrapMode.Wrap;
            announcement.rectTransform.sizeDelta = new Vector2(announcementWidth, 42f);
            // Final height is the wrapped text height rounded up plus 8, and never below 42.
            float announcementHeight = Mathf.Max(42f,
                Mathf.Ceil(announcement.preferredHeight) + 8f);
            announcement.rectTransform.sizeDelta = new Vector2(announcementWidth,
                announcementHeight);
            // X is the midpoint between the chosen left and right edges. Y is the top offset.
            announcement.rectTransform.anchoredPosition = new Vector2(
                (announcementLeft + safeRoot.rect.xMax - 160f) * .5f,
                announcementTop);
            // Bottom edge in the same top-relative space LayoutEncounterHud uses. Example: top -22
            // with height 50 returns -72.
            return announcementTop - announcementHeight;
        }

        /// <summary>
        /// True only while the caption exists, is active in the hierarchy and at least one outcome
        /// announcement flag is set.
        /// </summary>
        private bool BossOutcomeNoticeActive => announcement != null
            && announcement.gameObject.activeInHierarchy
            && (TrinityClearAnnouncementActive || TrinityBreakAnnouncementActive
                || WardenAdaptAnnouncementActive || WardenRecoveryAnnouncementActive
                || WardenResumeAnnouncementActive || FinalExecutionAnnouncementActive
                || FinalExecutionTimeoutAnnouncementActive);

        /// <summary>
        /// Detection rests only on an ordinal prefix of the caption text, so any caption starting
        /// with this prefix counts as a party command notice.
        /// </summary>
        private bool PartyCommandNoticeActive => announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("동료 명령 · ", StringComparison.Ordinal);

        /// <summary>
        /// Same prefix test as above, using the entry protection prefix.
        /// </summary>
        private bool EntryProtectionNoticeActive => announcement != null
            && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("입장 보호 ", StringComparison.Ordinal);

        /// <summary>
        /// During a heading preview, only phase 1 counts as an arrival. Live, the arrival timer
        /// must be running with neither the warden nor the specialist arrival active, because those
        /// count through their own title flags.
        /// </summary>
        private bool GenericBossArrivalNoticeActive => developmentBossHeadingPreview
            ? developmentBossHeadingPhase == 1
            : game.BossArrivalRemaining > 0f
                && !game.IsRiftWardenArrivalActive
                && !game.IsSpecialistArrivalActive;

        /// <summary>
        /// Only stores the preview state. PresentDevelopmentPartyCommandNotice and
        /// DevelopmentPartyCommandNoticeReady read it later.
        /// </summary>
        public void DevelopmentPreviewPartyCommandNotice(string copy, bool boss)
        {
            developmentPartyCommandNoticePreview = true;
            developmentPartyCommandNoticeCopy = copy;
            developmentPartyCommandNoticeBoss = boss;
        }

        public void DevelopmentClearPartyCommandNoticePreview()
        {
            developmentPartyCommandNoticePreview = false;
        }

        /// <summary>
        /// Fills the HUD with fixed copy and a fixed caption style. Layout runs last so the
        /// measured sizes reflect this copy. The boss panel is shown only when the preview was
        /// requested with boss set.
        /// </summary>
        private void PresentDevelopmentPartyCommandNotice()
        {
            bossPanel.gameObject.SetActive(developmentPartyCommandNoticeBoss);
            objectivePanel.gameObject.SetActive(true);
            bossPhaseBanner.gameObject.SetActive(false);
            bossTitle.text = CombatHudText.BossPhaseTitle("RIFT WARDEN", 3);
            bossAction.text = "체력 100%";
            objectiveTitle.text = "모든 적 처치";
            objectiveStatus.text = "";
            announcement.text = developmentPartyCommandNoticeCopy;
            announcement.fontSize = 22;
            announcement.color = new Color(.42f, .9f, 1f);
            announcement.rectTransform.anchoredPosition = new Vector2(0f, -22f);
            announcement.rectTransform.sizeDelta = new Vector2(1080f, 42f);
            LayoutEncounterText();
            LayoutEncounterHud();
        }

        /// <summary>
        /// The suffix marks that this result comes from preview copy and not from a command
        /// actually being issued.
        /// </summary>
        public bool DevelopmentPartyCommandNoticeReady(out string detail)
        {
            bool visible = DevelopmentPartyCommandNoticeCopyReady(
                developmentPartyCommandNoticeCopy, out string copyDetail);
            detail = copyDetail + " actualCommandIssued=False";
            return visible;
        }

        /// <summary>
        /// Checks one live frame. The expected caption is the strongest boss attack warning if any
        /// enemy is telegraphing; otherwise it is the party command notice while its timer runs;
        /// otherwise it is empty. The selection flags must agree with that choice.
        /// </summary>
        public bool DevelopmentPartyCommandFrameReady(out bool selected,
            out bool warningSelected, out string detail, int expectedWave = 1)
        {
            selected = PartyCommandNoticeActive;
            warningSelected = BossAttackWarningActive;
            // Any active preview fills the HUD with staged copy, so the frame only counts when no
            // preview flag is set.
            bool liveProjection = !developmentPartyCommandNoticePreview
                && !developmentBossHeadingPreview
                && !developmentBossOutcomePreview
                && !developmentSpecialistPreview;
            EnemyAgent warningSource = null;
            // Picks the telegraphing enemy with the highest AttackWarningPriority. The strict >
            // means that on a tie the first enemy in game.Enemies is kept.
            foreach (EnemyAgent candidate in game.Enemies)
                if (candidate != null && candidate.IsTelegraphingAttack
                    && (warningSource == null
                        || candidate.AttackWarningPriority > warningSource.AttackWarningPriority))
                    warningSource = candidate;
            // The REVIVE flag is whether the command label starts with that word.
            string expectedCopy = warningSource != null
                ? PresentedBossAttackHeader(warningSource)
                : game.PartyCommandRemaining > 0f
                    ? CombatHudText.PartyCommandNotice(game.PartyCommandKind,
                        game.PartyCommandLabel.StartsWith("REVIVE"),
                        game.PartyCommandRemaining)
                    : string.Empty;
            // Besides matching copy, the frame must be in the expected wave, after the wave start
            // countdown has finished and outside spawn protection.
            bool passed = liveProjection
                && DevelopmentCombatWorldVisible
                && game.Wave == expectedWave && game.WaveStartRemaining <= 0f
                && !game.IsSpawnProtected
                && announcement.text == expectedCopy
                && selected == (warningSource == null && game.PartyCommandRemaining > 0f)
                && warningSelected == (warningSource != null);
            // With no expected copy there is nothing to measure, so the copy check is skipped and
            // the detail reports empty=True.
            string copyDetail = "empty=True";
            if (expectedCopy.Length > 0)
                passed = passed && DevelopmentPartyCommandNoticeCopyReady(
                    expectedCopy, out copyDetail);
            // Detail line for logs. sourceActor is 0 when no enemy is warning, and
            // commandPresentationSeen is true once the presentation sequence has advanced past 0.
            detail = string.Format(
                "frame={0} selected={1} warning={2} sourceActor={3} sourceAction={4} "
                    + "remaining={5:0.000} sequence={6} canonical={7} noPreview={8} {9} "
                    + "commandPresentationSeen={10} passed={11}",
                Time.frameCount, selected, warningSelected,
                warningSource != null ? warningSource.GetInstanceID() : 0,
                warningSource?.CurrentWarningAction.ToString() ?? "None",
                game.PartyCommandRemaining, game.PartyCommandPresentationSequence,
                announcement.text, liveProjection, copyDetail,
                game.PartyCommandPresentationSequence > 0, passed);
            return passed;
        }

        /// <summary>
        /// Counterpart of the party command frame check for the entry protection notice. It
        /// requires spawn protection to be active and the hero intro to be finished. The caption
        /// must be the strongest attack warning if any, otherwise the protection countdown.
        /// </summary>
        public bool DevelopmentEntryProtectionFrameReady(out bool selected,
            out bool warningSelected, out string detail, int expectedWave = 1)
        {
            // selected is computed by exact text comparison with the countdown copy, not by the
            // prefix test used elsewhere.
            selected = announcement.text
                == CombatHudText.SpawnProtection(game.SpawnProtectionRemaining);
            warningSelected = BossAttackWarningActive;
            EnemyAgent warningSource = null;
            foreach (EnemyAgent candidate in game.Enemies)
                if (candidate != null && candidate.IsTelegraphingAttack
                    && (warningSource == null
                        || candidate.AttackWarningPriority > warningSource.AttackWarningPriority))
                    warningSource = candidate;
            string expectedCopy = warningSource != null
                ? PresentedBossAttackHeader(warningSource)
                : CombatHudText.SpawnProtection(game.SpawnProtectionRemaining);
            bool liveProjection = !developmentPartyCommandNoticePreview
                && !developmentBossHeadingPreview
                && !developmentBossOutcomePreview
                && !developmentSpecialistPreview;
            // Unlike the party command check, the copy check always runs here because the expected
            // copy is never empty.
            bool copyReady = DevelopmentPartyCommandNoticeCopyReady(
                expectedCopy, out string copyDetail);
            bool passed = liveProjection
                && DevelopmentCombatWorldVisible
                && game.Wave == expectedWave && !game.IsHeroIntroPlaying
                && game.IsSpawnProtected
                && announcement.text == expectedCopy
                && selected == (warningSource == null)
                && warningSelected == (warningSource != null) && copyReady;
            detail = string.Format(
                "frame={0} selected={1} warning={2} remaining={3:0.000} waveStart={4:0.000} clock={5} noPreview={6} {7} entryProtectionFramePassed={8}",
                Time.frameCount, selected, warningSelected,
                game.SpawnProtectionRemaining, game.WaveStartRemaining,
                Time.timeScale, liveProjection, copyDetail, passed);
            return passed;
        }

        /// <summary>
        /// Passes only when the caption is a LocalizedUiText, shows exactly the expected copy, fits
        /// its rect, reads at 15.9 or more on-screen pixels, can be drawn with the font, and sits
        /// inside safeRoot clear of the three panels. Any other Text component fails because
        /// localized starts false.
        /// </summary>
        private bool DevelopmentPartyCommandNoticeCopyReady(string expectedCopy, out string detail)
        {
            bool localized = announcement is LocalizedUiText text
                && text.gameObject.activeInHierarchy;
            string expectedDisplay = announcement is LocalizedUiText displayed
                ? displayed.RenderedText
                : announcement.text;
            // Numbers are matched as digits with an optional decimal part, for example 3 or 2.5.
            // The canonical and rendered texts must contain the same numbers in the same order, so
            // translation cannot change a countdown value.
            MatchCollection expectedNumbers = Regex.Matches(announcement.text, @"\d+(?:\.\d+)?");
            MatchCollection displayNumbers = Regex.Matches(expectedDisplay, @"\d+(?:\.\d+)?");
            localized &= expectedNumbers.Count == displayNumbers.Count;
            for (int i = 0; localized && i < expectedNumbers.Count; i++)
                localized &= expectedNumbers[i].Value == displayNumbers[i].Value;
            // Hangul is allowed in the rendered text only when the current language is Korean. The
            // visible character count must equal the rendered length, so no characters are cut
            // off. Preferred size may exceed the rect by at most 1.
            bool copyExact = announcement.text == expectedCopy
                && (GameLocalization.Current == GameLanguage.Korean
                    || !GameLocalization.HasHangul(expectedDisplay))
                && announcement.cachedTextGenerator.characterCountVisible == expectedDisplay.Length
                && announcement.preferredHeight <= announcement.rectTransform.rect.height + 1f
                && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f
                && announcement.fontSize * EncounterCanvasScale >= 15.9f;
            bool captionReadable = localized && copyExact;
            // Glyphs are requested first so that a dynamic font has them in its texture when
            // HasCharacter is asked. Any visible character the font lacks fails the check.
            announcement.font.RequestCharactersInTexture(expectedDisplay, announcement.fontSize,
                announcement.fontStyle);
            foreach (char character in expectedDisplay)
                if (!char.IsWhiteSpace(character) && !char.IsControl(character)
                    && !announcement.font.HasCharacter(character))
                    captionReadable = false;

            Rect announcementRect;
            int overlaps = 0;
            // Checking only the min and max corners is enough for an axis-aligned rect. Overlaps
            // are counted only when the caption lies inside safeRoot; otherwise the count stays 0
            // in the detail.
            if (!TryHudRect(announcement.rectTransform, out announcementRect, 8f)
                || !safeRoot.rect.Contains(announcementRect.min)
                || !safeRoot.rect.Contains(announcementRect.max))
                captionReadable = false;
            else
                foreach (RectTransform panel in new[] { combatStatusHud, bossPanel, objectivePanel })
                    if (TryHudRect(panel, out Rect panelRect, 8f)
                        && announcementRect.Overlaps(panelRect))
                        overlaps++;
            // Fails if any panel overlaps the caption or if DevelopmentEncounterHudSeparated
            // fails.
            captionReadable &= overlaps == 0
                && DevelopmentEncounterHudSeparated(out _);

            // Reports the rendered text and the on-screen font pixels so that a failure can be
            // matched to a language and screen size.
            detail = string.Format(
                "language={0} screen={1}x{2} boss={3} pixels={4:0.0} overlaps={5} chars={6}/{7} height={8:0.0}/{9:0.0} rendered={10} passed={11}",
                GameLocalization.Code(GameLocalization.Current), Screen.width, Screen.height,
                developmentPartyCommandNoticeBoss,
                announcement.fontSize * EncounterCanvasScale, overlaps,
                announcement.cachedTextGenerator.characterCountVisible,
                expectedDisplay.Length,
                announcement.preferredHeight, announcement.rectTransform.rect.height,
                expectedDisplay, captionReadable);
            return captionReadable;
        }

        /// <summary>
        /// Stores the raw notice, boss name and phase; PresentDevelopmentSpecialistNotice reads
        /// them.
        /// </summary>
        public void DevelopmentPreviewSpecialistNotice(string rawNotice, string name, int phase)
        {
            developmentSpecialistPreview = true;
            developmentSpecialistRawNotice = rawNotice;
            developmentSpecialistName = name;
            developmentSpecialistPhase = phase;
        }

        public void DevelopmentClearSpecialistPreview()
        {
            developmentSpecialistPreview = false;
        }

        /// <summary>
        /// Shows the boss panel without the objective. The caption is built from the raw notice
        /// through CombatHudText.SpecialistNotice.
        /// </summary>
        private void PresentDevelopmentSpecialistNotice()
        {
            bossPanel.gameObject.SetActive(true);
            objectivePanel.gameObject.SetActive(false);
            bossPhaseBanner.gameObject.SetActive(false);
            bossTitle.text = CombatHudText.BossPhaseTitle(developmentSpecialistName, developmentSpecialistPhase);
            bossAction.text = "체력 100%";
            announcement.text = CombatHudText.SpecialistNotice(developmentSpecialistRawNotice);
            announcement.color = new Color(.32f, 1f, .72f);
            LayoutEncounterText();
            LayoutEncounterHud();
        }

        /// <summary>
        /// Stores caption copy and the line shown under the boss title;
        /// PresentDevelopmentBossOutcome reads them.
        /// </summary>
        public void DevelopmentPreviewBossOutcome(string copy, string detail)
        {
            developmentBossOutcomePreview = true;
            developmentBossOutcomeCopy = copy;
            developmentBossOutcomeDetail = detail;
        }

        public void DevelopmentClearBossOutcomePreview()
        {
            developmentBossOutcomePreview = false;
        }

        /// <summary>
        /// The outcome detail replaces the boss health line, and the caption carries the outcome
        /// copy.
        /// </summary>
        private void PresentDevelopmentBossOutcome()
        {
            bossPanel.gameObject.SetActive(true);
            objectivePanel.gameObject.SetActive(false);
            bossPhaseBanner.gameObject.SetActive(false);
            bossTitle.text = CombatHudText.BossPhaseTitle("RIFT WARDEN", 3);
            bossAction.text = developmentBossOutcomeDetail;
            announcement.text = developmentBossOutcomeCopy;
            announcement.color = new Color(1f, .84f, .28f);
            LayoutEncounterText();
            LayoutEncounterHud();
        }

        /// <summary>
        /// Adds two conditions to the heading bounds: the boss panel must not overlap the caption,
        /// and the caption must reach 13.9 on-screen pixels. That floor is lower than the 15.9 used
        /// for party command copy.
        /// </summary>
        public bool DevelopmentBossOutcomeBoundsReady()
        {
            return DevelopmentBossHeadingBoundsReady()
                && TryHudRect(bossPanel, out Rect boss, 8f)
                && TryHudRect(announcement.rectTransform, out Rect notice, 8f)
                && !boss.Overlaps(notice)
                && announcement.fontSize * EncounterCanvasScale >= 13.9f;
        }

        public void DevelopmentPreviewBossHeadings(string bossName, int phase)
        {
            developmentBossHeadingPreview = true;
            developmentBossHeadingName = bossName;
            developmentBossHeadingPhase = phase;
        }

        /// <summary>
        /// Phase 1 shows the arrival caption with no banner. Phase 2 and above clear the caption
        /// and show the phase banner.
        /// </summary>
        private void PresentDevelopmentBossHeadings()
        {
            bossPanel.gameObject.SetActive(true);
            objectivePanel.gameObject.SetActive(false);
            bossTitle.text = CombatHudText.BossPhaseTitle(
                developmentBossHeadingName, developmentBossHeadingPhase);
            bossAction.text = "체력 100%";
            bossFill.fillAmount = bossChip.fillAmount = 1f;
            announcement.text = developmentBossHeadingPhase == 1
                ? CombatHudText.BossArrival(developmentBossHeadingName) : string.Empty;
            announcement.color = new Color(1f, .34f, .46f);
            bossPhaseBanner.gameObject.SetActive(developmentBossHeadingPhase >= 2);
            bossPhaseBannerTitle.text = bossTitle.text;
            bossPhaseBannerSubtitle.text
                = CombatHudText.BossPhaseSubtitle(developmentBossHeadingPhase);
            // Full alpha and unit scale make the banner's measured rect its final size, not a
            // mid-animation one.
            bossPhaseBannerGroup.alpha = 1f;
            bossPhaseBanner.localScale = Vector3.one;
            LayoutBossPhaseBanner();
            LayoutEncounterText();
            LayoutEncounterHud();
        }

        /// <summary>
        /// Every active heading must lie inside safeRoot and must not overlap the combat status
        /// HUD. The first failure returns false.
        /// </summary>
        public bool DevelopmentBossHeadingBoundsReady()
        {
            RectTransform[] headings = { bossPanel, bossPhaseBanner, announcement.rectTransform };
            foreach (RectTransform heading in headings)
            {
                // && binds tighter than ||, so a heading is skipped when it is inactive, or when
                // it is the caption and the caption is empty.
                if (!heading.gameObject.activeInHierarchy
                    || heading == announcement.rectTransform
                    && string.IsNullOrEmpty(announcement.text))
                    continue;
                if (!TryHudRect(heading, out Rect visible, 8f)
                    || !safeRoot.rect.Contains(visible.min) || !safeRoot.rect.Contains(visible.max))
                    return false;
                if (TryHudRect(combatStatusHud, out Rect status, 8f) && visible.Overlaps(status))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Passes trivially when no attack warning is showing. It fails when the caption has no
        /// rect. Panels without a rect are skipped rather than counted.
        /// </summary>
        public bool DevelopmentAttackAnnouncementSeparated(out int overlaps)
        {
            overlaps = 0;
            if (!BossAttackWarningActive) return true;
            if (!TryHudRect(announcement.rectTransform, out Rect notice, 8f)) return false;
            foreach (RectTransform panel in new[] { combatStatusHud, bossPanel, objectivePanel })
            {
                if (!TryHudRect(panel, out Rect panelRect, 8f)) continue;
                if (notice.Overlaps(panelRect)) overlaps++;
            }
            // Besides having no overlaps, the warning must also pass BossAttackWarningFits and
            // BossAttackWarningFramed.
            return overlaps == 0 && BossAttackWarningFits && BossAttackWarningFramed;
        }

        /// <summary>
        /// On-screen size is font size times the canvas scale factor. The floors of 15.9 and 13.9
        /// let products meant to be 16 and 14 pass even when float rounding lands slightly below.
        /// </summary>
        public bool DevelopmentBossHudReadable => bossTitle.fontSize
                * bossTitle.canvas.scaleFactor >= 15.9f
            && bossAction.fontSize * bossAction.canvas.scaleFactor >= 13.9f;

        public bool DevelopmentAudioSubtitleVisible => audioSubtitle != null
            && audioSubtitle.gameObject.activeInHierarchy;

        public bool DevelopmentAudioSubtitleReadable
        {
            get
            {
                // Mobile skips the font size floor. The fit checks allow 1 unit of overflow.
                return DevelopmentAudioSubtitleVisible
                    && (Application.isMobilePlatform
                        || audioSubtitle.fontSize
                            * audioSubtitle.canvas.scaleFactor >= 13.9f)
                    && audioSubtitle.preferredWidth
                        <= audioSubtitle.rectTransform.rect.width + 1f
                    && audioSubtitle.preferredHeight
                        <= audioSubtitle.rectTransform.rect.height + 1f;
            }
        }

        public bool DevelopmentAudioSubtitlePartySeparated
        {
            get
            {
                // Fails only when both rects are available and actually overlap. A hidden subtitle
                // or a missing rect counts as separated.
                return !DevelopmentAudioSubtitleVisible
                    || !TryHudRect(audioSubtitle.rectTransform, out Rect subtitle, 8f)
                    || !TryHudRect(partyHud, out Rect party, 8f)
                    || !subtitle.Overlaps(party);
            }
        }

        /// <summary>
        /// Checks the sweep audio subtitle. The copy must use the current or the recent prefix,
        /// depending on current, and end with two spaces followed by the warning text. It must also
        /// have been submitted as a mesh matching its canonical and translated text, and fit
        /// without touching the party HUD.
        /// </summary>
        public bool DevelopmentSweepAudioSourceReady(bool current, string warning,
            out string detail)
        {
            LocalizedUiText text = audioSubtitle as LocalizedUiText;
            bool copyMatches = DevelopmentAudioSubtitleVisible
                && audioSubtitle.text.StartsWith(
                    current ? "[소리 " : "[최근 소리 ")
                && audioSubtitle.text.EndsWith("  " + warning, StringComparison.Ordinal);
            // text is null when the subtitle is not a LocalizedUiText, which leaves the mesh null
            // and fails the submission check.
            Mesh submittedMesh = text?.canvasRenderer.GetMesh();
            // The last mesh submission must match both the canonical text and the rendered text.
            // The rendered text must equal the UI translation of the canonical text, and no
            // rendered character may be hidden.
            bool submissionValid = text != null
                && text.DevelopmentMeshCanonical == text.text
                && text.DevelopmentMeshRendered == text.RenderedText
                && text.RenderedText == GameLocalization.TranslateUi(text.text)
                && submittedMesh != null
                && submittedMesh.vertexCount > 0
                && text.cachedTextGenerator.characterCountVisible
                    == text.RenderedText.Length;
            bool layoutReady = DevelopmentAudioSubtitleReadable
                && DevelopmentAudioSubtitlePartySeparated;
            detail = string.Format(
                "expectedCurrent={0} copy={1} submitted={2} fits={3} "
                    + "source={4} markerSource={5} eventRevision={6} currentRevision={7} "
                    + "canonical={8} rendered={9}",
                current, copyMatches, submissionValid, layoutReady,
                audioSubtitleSource != null ? audioSubtitleSource.GetInstanceID() : 0,
                bossPrismSweepWorldMarkerSource != null
                    ? bossPrismSweepWorldMarkerSource.GetInstanceID() : 0,
                audioSubtitleSourceRevision,
                audioSubtitleSource != null
                    ? audioSubtitleSource.CurrentWarningPresentationRevision : 0,
                audioSubtitle.text, text?.RenderedText);
            return copyMatches && submissionValid && layoutReady;
        }

        /// <summary>
        /// On mobile with the compact style, and only while the subtitle has no free state of its
        /// own, a subtitle that overlaps a companion status is moved to the nearest side that
        /// clears it. The move is kept within the subtitle's own width; a status too large to
        /// escape within that leaves the subtitle where it is.
        /// </summary>
        private static Vector2 KeepCompanionSubtitleWithinBounds(bool availableState, bool mobile,
            bool style, Rect candidate, Rect other)
        {
            // Leaves the subtitle where it is unless the state is not free, the platform is
            // mobile, the compact style is set and the two rects overlap. Rect.Overlaps is strict,
            // so rects that only touch at an edge do not count.
            if (availableState || !mobile || !style || !candidate.Overlaps(other))
                return candidate.position;
            // The four moves push the candidate just past the other rect's right, left, top and
            // bottom edges.
            Vector2[] moves =
            {
                new Vector2(other.xMax - candidate.xMin, 0f),
                new Vector2(other.xMin - candidate.xMax, 0f),
                new Vector2(0f, other.yMax - candidate.yMin),
                new Vector2(0f, other.yMin - candidate.yMax)
            };
            // The shortest move wins. Strict < keeps the earlier entry on a tie, in the order
            // right, left, up, down. Example: candidate (0,0,100,40) against (99,0,100,40) gives
            // moves 199, -1, 40 and -40, so the pick is (-1,0).
            Vector2 best = moves[0];
            foreach (Vector2 move in moves)
                if (move.sqrMagnitude < best.sqrMagnitude) best = move;
            // The move is applied only if its length is at most the candidate's width. A move of
            // length 1 is applied, while a required move of 300 against width 100 is not.
            return best.magnitude <= candidate.width ? candidate.position + best : candidate.position;
        }

        /// <summary>
        /// Self-check on synthetic rects that throws on the first wrong result and otherwise
        /// returns the number of cases run. Collision passes mobile for both the mobile and style
        /// arguments.
        /// </summary>
        public static int DevelopmentCompanionSubtitleCollisionChecks()
        {
            int checks = 0;
            Rect candidate = new Rect(0f, 0f, 100f, 40f);

            // The other rect (-500,-300,1000,600) fully covers the candidate, so these cases
            // always overlap.
            void NoBounds(bool availableState, bool mobile, bool style)
            {
                checks++;
                if (KeepCompanionSubtitleWithinBounds(availableState, mobile, style,
                        candidate, new Rect(-500f, -300f, 1000f, 600f))
                    != candidate.position)
                    throw new InvalidOperationException("inactive subtitle moved");
            }

            void Collision(bool availableState, bool mobile, Rect other, bool shouldMove)
            {
                checks++;
                bool moved = KeepCompanionSubtitleWithinBounds(availableState, mobile, mobile,
                    candidate, other) != candidate.position;
                if (moved != shouldMove)
                    throw new InvalidOperationException("unexpected subtitle movement");
            }

            // Every flag allows a move here, yet the shortest escape is 300 upward, which exceeds
            // the width of 100, so the subtitle stays.
            NoBounds(false, true, true);
            NoBounds(true, true, false);
            NoBounds(false, false, false);
            NoBounds(true, false, false);
            // A one-unit overlap on the right is escaped by moving 1 left.
            Collision(false, true, new Rect(99f, 0f, 100f, 40f), true);
            // Touching at x = 100 is not an overlap, so the subtitle does not move.
            Collision(false, true, new Rect(100f, 0f, 100f, 40f), false);
            // There is a 10-unit gap above the candidate, so there is no overlap.
            Collision(false, true, new Rect(0f, 50f, 100f, 40f), false);
            // Off mobile, even a full overlap leaves the subtitle in place.
            Collision(false, false, candidate, false);
            Collision(true, true, candidate, false);
            // A rect enclosing the candidate with 10 to spare on each side needs 110 sideways but
            // only 50 vertically. The tie between up and down keeps up, and 50 is within the width
            // of 100.
            Collision(false, true, new Rect(-10f, -10f, 120f, 60f), true);
            return checks;
        }

        /// <summary>
        /// Builds a baseline lane history and variants that each change one field.
        /// CompanionLaneCanFollow must accept only the next frame with an unchanged context, and
        /// CompanionLanePoint must track the actor while respecting the screen margin. It throws on
        /// the first failure and returns the number of checks.
        /// </summary>
        public static int DevelopmentCompanionLaneHistoryChecks()
        {
            int checks = 0;
            GameObject first = new GameObject("Companion history actor");
            GameObject second = new GameObject("Other companion history actor");
            void Check(bool pass, string name)
            {
                checks++;
                if (!pass)
                    throw new InvalidOperationException("history failed: " + name);
            }

            try
            {
                CompanionLaneHistory previous = new CompanionLaneHistory
                {
                    Actor = first.transform, Frame = 10, Room = 2, Camera = 7,
                    Screen = new Vector2Int(960, 540),
                    Bounds = new Rect(-960f, -540f, 1920f, 1080f),
                    Safe = new Rect(-960f, -540f, 1920f, 1080f),
                    PixelRect = new Rect(0f, 0f, 960f, 540f),
                    Scale = .5f, Language = GameLanguage.English,
                    Copy = "same status", Size = new Vector2(180f, 40f),
                    FontSize = 28, Lane = 3
                };

                void Reject(CompanionLaneHistory changed, string name)
                {
                    Check(!CompanionLaneCanFollow(previous, changed), name);
                }

                // The frame must advance by exactly one: a gap of two frames and a repeat of the
                // previous frame are both rejected below.
                CompanionLaneHistory current = previous;
                current.Frame++;
                Check(CompanionLaneCanFollow(previous, current), "consecutive context");
                CompanionLaneHistory changed = current;
                changed.Frame++;
                Reject(changed, "gap");
                changed = current;
                changed.Frame--;
                Reject(changed, "same frame");
                changed = current;
                changed.Actor = second.transform;
                Reject(changed, "actor");
                changed = current;
                changed.Camera++;
                Reject(changed, "camera");
                changed = current;
                changed.Room++;
                Reject(changed, "room");
                changed = current;
                changed.Screen.x++;
                Reject(changed, "screen");
                changed = current;
                changed.Bounds.width++;
                Reject(changed, "overlay");
                changed = current;
                changed.Safe.width++;
                Reject(changed, "safe area");
                changed = current;
                changed.PixelRect.width++;
                Reject(changed, "camera viewport");
                changed = current;
                changed.Scale += .1f;
                Reject(changed, "canvas scale");
                changed = current;
                changed.Language = GameLanguage.Spanish;
                Reject(changed, "language");
                changed = current;
                changed.Copy = "new status";
                Reject(changed, "copy");
                changed = current;
                changed.Size.y++;
                Reject(changed, "size");
                changed = current;
                changed.FontSize++;
                Reject(changed, "font size");
                changed = current;
                // The projected origin may move up to 16 units between frames; 16.1 is rejected.
                changed.Origin.x = 16f;
                Check(CompanionLaneCanFollow(previous, changed), "movement boundary");
                changed.Origin.x = 16.1f;
                Reject(changed, "rapid projected movement");
                // Lane validity is judged on the previous entry, so these cases change previous.
                // Lanes 8 and -8 are accepted and lane 9 is rejected.
                previous.Lane = 8;
                Check(CompanionLaneCanFollow(previous, current), "upper lane");
                previous.Lane = -8;
                Check(CompanionLaneCanFollow(previous, current), "lower lane");
                previous.Lane = 9;
                Reject(current, "outside existing lanes");
                // Lane 3 is restored before the point checks so they run on a valid lane.
                previous.Lane = 3;
                Vector2 origin = CompanionLanePoint(Vector2.zero, previous.Size,
                    previous.Bounds, 3, 0f, 0f);
                Vector2 moved = CompanionLanePoint(Vector2.right, previous.Size,
                    previous.Bounds, 3, 0f, 0f);
                // Moving the actor one unit right moves the point one unit right. Lane 3 with
                // these bounds places the point at y = 144.
                Check(moved - origin == Vector2.right && origin.y == 144f,
                    "follow actor instead of fixed screen position");
                Vector2 bounded = CompanionLanePoint(new Vector2(1000f, 1000f),
                    previous.Size, previous.Bounds, 3, 0f, 0f);
                // An actor far outside the bounds is clamped to (862, 512) inside the ±960 by ±540
                // bounds.
                Check(bounded == new Vector2(862f, 512f), "existing screen margin");
                // After DestroyImmediate the actor compares equal to null, so a history whose
                // actor was destroyed can no longer follow.
                DestroyImmediate(first);
                Check(!CompanionLaneCanFollow(previous, current), "destroyed actor");
                Debug.Log($"[CompanionLaneHistoryControls] checks={checks} passed=True " +
                    "syntheticGeometry=True actualCombat=False");
                return checks;
            }
            finally
            {
                // The finally block cleans up even when a check throws. first may already be
                // destroyed, and its null comparison then skips a second destroy.
                if (first != null)
                    DestroyImmediate(first);
                DestroyImmediate(second);
            }
        }

        /// <summary>
        /// Names why one history entry cannot follow another. Reasons are tried in a fixed order
        /// and the first one that applies is returned. Matched means the entries can follow, and
        /// UnknownGuard means CompanionLaneCanFollow rejected for a reason none of these tests
        /// identifies.
        /// </summary>
        private static CompanionHistoryBreak DescribeCompanionHistoryBreak(
            CompanionLaneHistory previous, CompanionLaneHistory current)
        {
            if (CompanionLaneCanFollow(previous, current))
                return CompanionHistoryBreak.Matched;
            // A destroyed or missing actor compares as null, so it is reported as an actor break
            // before any other field is checked.
            if (previous.Actor == null || previous.Actor != current.Actor)
                return CompanionHistoryBreak.Actor;
            if (previous.Frame != current.Frame - 1) return CompanionHistoryBreak.Frame;
            if (previous.Room != current.Room) return CompanionHistoryBreak.Room;
            if (previous.Camera != current.Camera) return CompanionHistoryBreak.Camera;
            if (previous.Screen != current.Screen) return CompanionHistoryBreak.Screen;
            if (previous.Bounds != current.Bounds) return CompanionHistoryBreak.Bounds;
            if (previous.Safe != current.Safe) return CompanionHistoryBreak.Safe;
            if (previous.PixelRect != current.PixelRect) return CompanionHistoryBreak.PixelRect;
            if (previous.Scale != current.Scale) return CompanionHistoryBreak.Scale;
            if (previous.Language != current.Language) return CompanionHistoryBreak.Language;
            if (previous.Copy != current.Copy) return CompanionHistoryBreak.Copy;
            if (previous.Size != current.Size) return CompanionHistoryBreak.Size;
            if (previous.FontSize != current.FontSize) return CompanionHistoryBreak.FontSize;
            // Only lanes -8 through 8 are valid, matching the bounds exercised in the history
            // checks.
            if (previous.Lane < -8 || previous.Lane > 8) return CompanionHistoryBreak.Lane;
            if (!CompanionSideHistoryValid(previous)) return CompanionHistoryBreak.Horizontal;
            if (!CompanionFineHistoryValid(previous)) return CompanionHistoryBreak.Vertical;
            // The 16-unit limit is the same movement boundary tested in
            // DevelopmentCompanionLaneHistoryChecks.
            if (Vector2.Distance(previous.Origin, current.Origin) > 16f)
                return CompanionHistoryBreak.Origin;
            return CompanionHistoryBreak.UnknownGuard;
        }
    }
}
