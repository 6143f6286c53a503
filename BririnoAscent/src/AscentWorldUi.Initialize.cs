/*
 * Stores the game and safe-area root, works out a set of layout and avoidance switches from the
 * command line, then builds the overlay tree under safeRoot and subscribes two event handlers. The
 * overlay holds the announcement line, the audio subtitle, the target label, the defeat text, the
 * boss phase banner, the boss and objective panels, a prism-sweep warning and a local-hero
 * locator, most of them created hidden. The read-only properties all inspect the one shared
 * announcement Text: whether a given notice is on screen, whether its preferred width fits its
 * rect, and whether its bounds lie inside safeRoot. Those that test announcement directly return
 * false (or 0) while it is still null, that is, before Initialize runs.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Bririno.Ascent.CombatHudText;

namespace Bririno.Ascent
{
    // The in-expedition world HUD: the per-enemy overhead HP bars, the target label and the rift
    // announcements, plus the boss / phase-transition banner, the objective panel and the defeat
    // bubble.
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// True while the announcement is showing and its text begins with either of two fixed
        /// prefixes; the second prefix is also the start of the result text tested next, so a shown
        /// vote result counts as active here too.
        /// </summary>
        public bool SpecialistRelicVoteAnnouncementActive =>
            announcement != null && announcement.gameObject.activeInHierarchy
            && (announcement.text.StartsWith("파티 강화 투표")
                || announcement.text.StartsWith("파티 강화 ·"));

        /// <summary>
        /// Narrower than the check above: an ordinal match on the prefix plus a trailing space and
        /// on a fixed closing suffix, so a text that has the prefix but lacks the suffix is
        /// rejected.
        /// </summary>
        public bool SpecialistRelicVoteResultKoreanReady =>
            announcement != null && announcement.gameObject.activeInHierarchy
            && announcement.text.StartsWith("파티 강화 · ", StringComparison.Ordinal)
            && announcement.text.EndsWith(" 획득", StringComparison.Ordinal);

        /// <summary>
        /// Passes when the preferred width is at most the rect width plus one unit of slack: in the
        /// 1080-wide announcement rect, 1080.6 fits and 1081.5 does not.
        /// </summary>
        public bool SpecialistPurificationTitleFits =>
            SpecialistPurificationTitleActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f;

        /// <summary>
        /// Measures the announcement's bounds in safeRoot's local space, which takes in any offset
        /// and scaling between the two, and requires both the lower-left and upper-right corners
        /// inside safeRoot's rect. With a root spanning x −960..960, the centred 1080-wide bar
        /// spans −540..540 and passes horizontally.
        /// </summary>
        public bool SpecialistPurificationTitleFramed
        {
            get
            {
                // Without a safe root there is nothing to measure against, so the check reports
                // false instead of dereferencing null.
                if (!SpecialistPurificationTitleActive || safeRoot == null) return false;

                Bounds bar = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, announcement.rectTransform);
                return safeRoot.rect.Contains(bar.min) && safeRoot.rect.Contains(bar.max);
            }
        }

        /// <summary>
        /// Active only when CombatHudText.SpecialistNoticeKind returns 1 for the current text; any
        /// other result leaves this check and the two after it false.
        /// </summary>
        public bool SpecialistPhaseTitleActive =>
            announcement != null && announcement.gameObject.activeInHierarchy
            && CombatHudText.SpecialistNoticeKind(announcement.text) == 1;

        public bool SpecialistPhaseTitleFits =>
            SpecialistPhaseTitleActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f;

        /// <summary>
        /// Same two-corner containment test as the purification title, applied to the phase title.
        /// </summary>
        public bool SpecialistPhaseTitleFramed
        {
            get
            {
                if (!SpecialistPhaseTitleActive || safeRoot == null) return false;

                Bounds bar = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, announcement.rectTransform);
                return safeRoot.rect.Contains(bar.min) && safeRoot.rect.Contains(bar.max);
            }
        }

        // True while a boss finisher plays and the objective panel, the boss panel and the target label
        // are all hidden.
        public bool BossFinisherCombatHudSuppressed =>
            game != null && game.IsBossCinematicPlaying
            && objectivePanel != null && !objectivePanel.gameObject.activeSelf
            && bossPanel != null && !bossPanel.gameObject.activeSelf
            && targetLabel != null && !targetLabel.gameObject.activeSelf;

        /// <summary>
        /// Same one-unit width tolerance as the other Fits checks, gated on the break announcement
        /// being active.
        /// </summary>
        public bool TrinityBreakAnnouncementFits =>
            TrinityBreakAnnouncementActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f;

        /// <summary>
        /// Same corner test against safeRoot, here for the break announcement.
        /// </summary>
        public bool TrinityBreakAnnouncementFramed
        {
            get
            {
                if (!TrinityBreakAnnouncementActive || safeRoot == null) return false;

                Bounds bar = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, announcement.rectTransform);
                return safeRoot.rect.Contains(bar.min) && safeRoot.rect.Contains(bar.max);
            }
        }

        /// <summary>
        /// The announcement's measured height as a share of safeRoot's height. For example, an
        /// unscaled 42-unit bar in a 1080-unit root gives about 0.039. It returns 0 when either
        /// rect is missing or the root height is not positive, which also avoids a division by
        /// zero. Unlike the neighbouring checks, it does not require the break announcement to be
        /// showing.
        /// </summary>
        public float TrinityBreakAnnouncementHeightFraction =>
            announcement == null || safeRoot == null
                      || safeRoot.rect.height <= 0
                ? 0f
                : RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, announcement.rectTransform)
                      .size.y
                  / safeRoot.rect.height;

        /// <summary>
        /// Matches the fixed phrase anywhere in the text, not only at its start.
        /// </summary>
        public bool TrinityRetaliationWarningActive =>
            announcement != null && announcement.gameObject.activeInHierarchy
            && announcement.text.Contains("붕괴 반격");

        public bool TrinityRetaliationWarningFits =>
            TrinityRetaliationWarningActive
            && announcement.preferredWidth <= announcement.rectTransform.rect.width + 1f;

        /// <summary>
        /// Corner containment test for the retaliation warning, same as the checks above.
        /// </summary>
        public bool TrinityRetaliationWarningFramed
        {
            get
            {
                if (!TrinityRetaliationWarningActive || safeRoot == null) return false;

                Bounds bar = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, announcement.rectTransform);
                return safeRoot.rect.Contains(bar.min) && safeRoot.rect.Contains(bar.max);
            }
        }

        /// <summary>
        /// targetGame must be non-null, because its event is dereferenced further down. Each call
        /// builds a fresh overlay tree and attaches both event handlers again.
        /// </summary>
        public void Initialize(AscentGame targetGame, RectTransform targetSafeRoot, Font targetFont)
        {
            game = targetGame;
            safeRoot = targetSafeRoot;

            // These reviewer switches are recognized only with the manual-play Normal Expedition probe
            // command line present.
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            // Shared gate reused by the four avoidance switches that follow.
            bool conductedAscentNormalExpeditionProbeRun = DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(commandLineArgs, "-ascentNormalExpeditionProbe") >= 0;
            // Avoidance stays allowed unless this is the probe run, its trace flag is present and
            // the off flag is also present. A probe run with -ascentCompanionAudioTrace alone
            // keeps it true; adding -ascentCompanionAudioAvoidanceOff makes it false; the off flag
            // without the trace flag is ignored.
            companionSubtitleAvoidanceAllowed = !(conductedAscentNormalExpeditionProbeRun
                && Array.IndexOf(commandLineArgs, "-ascentCompanionAudioTrace") >= 0) || Array.IndexOf(commandLineArgs, "-ascentCompanionAudioAvoidanceOff") < 0;

            // Same pattern for each overlay: the switch defaults to on and turns off only when a
            // probe run carries both that overlay's trace flag and its off flag.
            EnemyHealthBarAvoidanceEnabled = !(conductedAscentNormalExpeditionProbeRun
                && Array.IndexOf(commandLineArgs, "-ascentOverheadBarTrace") >= 0) || Array.IndexOf(commandLineArgs, "-ascentOverheadBarAvoidanceOff") < 0;
            DetailedTargetAvoidanceEnabled = !(conductedAscentNormalExpeditionProbeRun
                && Array.IndexOf(commandLineArgs, "-ascentDetailedTargetTrace") >= 0) || Array.IndexOf(commandLineArgs, "-ascentDetailedTargetAvoidanceOff") < 0;
            TargetDamageAvoidanceEnabled = !(conductedAscentNormalExpeditionProbeRun
                && Array.IndexOf(commandLineArgs, "-ascentTargetDamageTrace") >= 0) || Array.IndexOf(commandLineArgs, "-ascentTargetDamageAvoidanceOff") < 0;
            // Needs the full trace run plus the single-line flag, and the legacy-size flag cancels
            // it.
            TargetTextSingleLine12Enabled = DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(commandLineArgs, "-ascentNormalExpeditionProbe") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextTrace") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextSingleLine12") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextLegacySize") < 0;
            // Computed after SingleLine12 because it reads it, so the probe branch is skipped
            // whenever single-line text was chosen. The second branch turns readable text on for
            // an in-memory validation boss capture with the preview flag, independent of the probe
            // flags.
            TargetTextReadableEnabled = (DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(commandLineArgs, "-ascentNormalExpeditionProbe") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextTrace") >= 0
                && !TargetTextSingleLine12Enabled
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextLegacySize") < 0)
                || (DevelopmentStorageScope.InMemoryValidation
                && Array.IndexOf(commandLineArgs, "-ascentCombatGpuCapture=boss") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextPreview") >= 0);
            // Fit-to-width is on by default; it turns off only when a trace run also carries the
            // legacy-width flag.
            TargetLabelFitWidthEnabled = !(DevelopmentStorageScope.ManualPlayReview && Array.IndexOf(commandLineArgs, "-ascentNormalExpeditionProbe") >= 0
                                          && Array.IndexOf(commandLineArgs, "-ascentTargetTextTrace") >= 0)
                                         || Array.IndexOf(commandLineArgs, "-ascentTargetTextLegacyWidth") < 0;

            // Backdrop coordinate tracing follows the trace run itself, with no extra flag.
            targetBackdropCoordinateTrace = DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(commandLineArgs, "-ascentNormalExpeditionProbe") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextTrace") >= 0;

            // Default style, on only when neither other style is chosen, unless a trace run asks
            // for legacy size. With the in-memory preview branch off: no flags gives Anchored on;
            // a trace run with no style flag gives Readable on and Anchored off; adding
            // -ascentTargetTextLegacySize turns all three off.
            TargetTextAnchoredReadableEnabled = !TargetTextReadableEnabled && !TargetTextSingleLine12Enabled
                && (!(DevelopmentStorageScope.ManualPlayReview
                      && Array.IndexOf(commandLineArgs, "-ascentNormalExpeditionProbe") >= 0
                      && Array.IndexOf(commandLineArgs, "-ascentTargetTextTrace") >= 0)
                    || Array.IndexOf(commandLineArgs, "-ascentTargetTextLegacySize") < 0);
            // An explicit anchored request in a trace run overrides both earlier choices, even
            // -ascentTargetTextSingleLine12. The legacy-size flag still blocks it.
            if (DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(commandLineArgs, "-ascentNormalExpeditionProbe") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextTrace") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextAnchoredReadable") >= 0
                && Array.IndexOf(commandLineArgs, "-ascentTargetTextLegacySize") < 0) {
                TargetTextReadableEnabled = TargetTextSingleLine12Enabled = false;
                TargetTextAnchoredReadableEnabled = true;
            }

            // Also serves as the fallback font when a UI font from AscentUiFonts is null, as in
            // the objective texts below.
            font = targetFont;

            // Moved to first sibling under safeRoot, so every other child of safeRoot draws over
            // the whole world HUD. Inside the overlay, children created later draw above earlier
            // ones, so the creation order below is also the stacking order.
            overlayRoot = CreateRect("World Overlay", safeRoot);
            Stretch(overlayRoot, 0f);
            overlayRoot.SetAsFirstSibling();
            // First sibling of the overlay, so companion leader markers sit beneath every element
            // created after them.
            companionLeaderLayer = CreateRect("Ordinary Companion Leaders", overlayRoot);
            Stretch(companionLeaderLayer, 0f);
            companionLeaderLayer.SetAsFirstSibling();
            // The single Text shared by every notice checked above: 1080×42, top-centred and 22
            // units below the top edge.
            announcement = CreateText("Rift Announcement", overlayRoot, 22, TextAnchor.MiddleCenter,
                new Color(0.9f, 0.92f, 1f));
            SetAnchored(announcement.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -22),
                new Vector2(1080, 42), new Vector2(0.5f, 1f));
            Outline announcementOutline = announcement.gameObject.AddComponent<Outline>();
            announcementOutline.effectColor = new Color(0.01f, 0.015f, 0.04f, 0.96f);
            announcementOutline.effectDistance = new Vector2(2, -2);

            // AUDIO-1: a directionally placed cue gets a visible, transient subtitle.
            audioSubtitleContrast = CreatePanel("Directional Audio Subtitle Contrast", overlayRoot,
                AudioSubtitleContrastColor).GetComponent<Image>();
            // The contrast panel is created before the subtitle text so it renders behind it. It
            // is kept out of raycasts and starts hidden along with the subtitle.
            audioSubtitleContrast.raycastTarget = false;
            audioSubtitleContrast.gameObject.SetActive(false);
            audioSubtitle = CreateText("Directional Audio Subtitle", overlayRoot, 18,
                TextAnchor.MiddleCenter, Color.white);
            // Bottom-centred, 112 units up, 620×38.
            SetAnchored(audioSubtitle.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 112f),
                new Vector2(620f, 38f), new Vector2(0.5f, 0f));
            Outline audioSubtitleOutline = audioSubtitle.gameObject.AddComponent<Outline>();
            audioSubtitleOutline.effectColor = new Color(0.01f, 0.015f, 0.04f, 0.95f);
            audioSubtitleOutline.effectDistance = new Vector2(2, -2);
            audioSubtitle.gameObject.SetActive(false);
            // This is a static event, so the handler keeps this component referenced for as long
            // as it stays attached.
            CombatFeedback.EnemyWarningRaised += OnEnemyWarningAudio;

            // The backdrop has the same centred 150×24 rect as the label and is created first, so
            // it sits behind it. The backdrop starts hidden while the label itself is left active.
            targetLabelBackdrop = CreatePanel("Target Label Contrast", overlayRoot,
                TargetCaptionBackdropColor).GetComponent<Image>();
            targetLabelBackdrop.raycastTarget = false;
            SetAnchored(targetLabelBackdrop.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(150, 24),
                new Vector2(0.5f, 0.5f));
            targetLabelBackdrop.gameObject.SetActive(false);

            targetLabel = CreateText("Target Label", overlayRoot, 17, TextAnchor.MiddleCenter, Color.white);
            targetLabel.fontStyle = FontStyle.Bold;
            SetAnchored(targetLabel.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(150, 24),
                new Vector2(0.5f, 0.5f));
            Outline targetOutline = targetLabel.gameObject.AddComponent<Outline>();
            targetOutline.effectColor = new Color(0.01f, 0.015f, 0.04f, 0.94f);
            targetOutline.effectDistance = new Vector2(1.5f, -1.5f);

            killConfirmation = CreateText("Defeat Confirmation", overlayRoot, 24, TextAnchor.MiddleCenter,
                Color.white);
            killConfirmation.fontStyle = FontStyle.Bold;
            // Centred 176 units above the middle, so the 42-high text spans 155..197. This
            // overlaps the top of the phase banner, which spans 64..172.
            SetAnchored(killConfirmation.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 176f),
                new Vector2(640f, 42f), new Vector2(0.5f, 0.5f));
            Outline killConfirmationOutline = killConfirmation.gameObject.AddComponent<Outline>();
            killConfirmationOutline.effectColor = new Color(0.01f, 0.015f, 0.04f, 0.95f);
            killConfirmationOutline.effectDistance = new Vector2(2, -2);
            killConfirmation.gameObject.SetActive(false);

            // Created after the defeat text, so the banner draws above it where the two overlap.
            bossPhaseBanner = CreatePanel("Boss Phase Transition Banner", overlayRoot, new Color(0.018f, 0.012f, 0.04f, 0.9f));
            SetAnchored(bossPhaseBanner, new Vector2(0.5f, 0.5f), new Vector2(0f, 118f),
                new Vector2(680f, 108f), new Vector2(0.5f, 0.5f));
            // The group makes the banner and all its children non-interactive and lets clicks pass
            // through.
            bossPhaseBannerGroup = bossPhaseBanner.gameObject.AddComponent<CanvasGroup>();
            bossPhaseBannerGroup.interactable = false;
            bossPhaseBannerGroup.blocksRaycasts = false;
            // A thin 680×5 strip along the bottom edge. The title hugs the top 13 units down and
            // the subtitle sits 17 units up from the bottom.
            bossPhaseBannerAccent = CreatePanel("Phase Accent", bossPhaseBanner, new Color(1f, 0.2f, 0.42f)).GetComponent<Image>();
            SetAnchored(bossPhaseBannerAccent.rectTransform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(680f, 5f),
                new Vector2(0.5f, 0f));
            bossPhaseBannerTitle = CreateText("Phase Title", bossPhaseBanner, 32, TextAnchor.MiddleCenter, Color.white);
            SetAnchored(bossPhaseBannerTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -13f),
                new Vector2(650f, 45f), new Vector2(0.5f, 1f));
            bossPhaseBannerTitle.fontStyle = FontStyle.Bold;
            bossPhaseBannerSubtitle = CreateText("Phase Subtitle", bossPhaseBanner, 17,
                TextAnchor.MiddleCenter, new Color(0.86f, 0.82f, 1f));
            SetAnchored(bossPhaseBannerSubtitle.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 17f),
                new Vector2(650f, 28f), new Vector2(0.5f, 0f));
            bossPhaseBanner.gameObject.SetActive(false);

            // First dereference of game; a null targetGame throws here, after part of the tree has
            // already been built.
            game.EnemyDefeated += OnEnemyDefeated;
            // Top-centred, 68 units down, 590×80, with the title on the left and the action text
            // on the right, each 280 wide.
            bossPanel = CreatePanel("Boss HUD", overlayRoot, new Color(0.035f, 0.015f, 0.065f, 0.96f));
            SetAnchored(bossPanel, new Vector2(0.5f, 1f), new Vector2(0, -68f), new Vector2(590, 80f),
                new Vector2(0.5f, 1f));
            bossTitle = CreateText("Boss Title", bossPanel, 18, TextAnchor.MiddleLeft, new Color(1f, 0.66f, 0.8f));
            SetAnchored(bossTitle.rectTransform, new Vector2(0, 1), new Vector2(16, -8), new Vector2(280, 25),
                new Vector2(0, 1));
            // The created text must be a LocalizedUiText, or the cast on the following line throws
            // InvalidCastException.
            bossAction = CreateText("Boss Action", bossPanel, 16, TextAnchor.MiddleRight,
                new Color(0.82f, 0.72f, 1f));
            ((LocalizedUiText)bossAction).HorizontalGeometryInset = 4f;
            SetAnchored(bossAction.rectTransform, new Vector2(1, 1), new Vector2(-16, -8), new Vector2(280, 25),
                new Vector2(1, 1));
            // The chip and the fill share this 556×16 track, and the chip is created first, so the
            // fill covers it. The chip shows only where it extends past the fill. Both fill
            // horizontally from the left, so a fillAmount of 0.6 shows the left 60%.
            RectTransform bossTrack = CreatePanel("Boss Health", bossPanel, new Color(0.08f, 0.02f, 0.1f, 1f));
            SetAnchored(bossTrack, new Vector2(0.5f, 0f), new Vector2(0, 18), new Vector2(556, 16), new Vector2(0.5f, 0f));
            bossChip = CreatePanel("Boss Delayed Damage", bossTrack, new Color(1f, 0.78f, 0.32f)).GetComponent<Image>();
            bossChip.type = Image.Type.Filled;
            bossChip.fillMethod = Image.FillMethod.Horizontal;
            bossChip.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(bossChip.rectTransform, 2f);
            bossFill = CreatePanel("Boss Health Fill", bossTrack, new Color(1f, 0.18f, 0.45f)).GetComponent<Image>();
            bossFill.type = Image.Type.Filled;
            bossFill.fillMethod = Image.FillMethod.Horizontal;
            bossFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(bossFill.rectTransform, 2f);
            // A separate 556×6 exposure bar placed 7 units above the panel bottom, under the
            // health track.
            RectTransform weakPointTrack = CreatePanel("Boss Core Exposure", bossPanel, new Color(0.12f, 0.07f, 0.02f, 1f));
            SetAnchored(weakPointTrack, new Vector2(0.5f, 0f), new Vector2(0f, 7f), new Vector2(556f, 6f), new Vector2(0.5f, 0f));
            bossWeakPointFill = CreatePanel("Boss Core Exposure Fill", weakPointTrack, new Color(1f, 0.82f, 0.25f)).GetComponent<Image>();
            bossWeakPointFill.type = Image.Type.Filled;
            bossWeakPointFill.fillMethod = Image.FillMethod.Horizontal;
            bossWeakPointFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(bossWeakPointFill.rectTransform, 1f);
            bossPanel.gameObject.SetActive(false);

            // Uses the same top anchor and 68-unit offset as the boss panel (540 wide against
            // 590), so the two occupy the same slot and overlap if both are active.
            objectivePanel = CreatePanel("Encounter Objective", overlayRoot, new Color(0.018f, 0.035f, 0.075f, 0.94f));
            SetAnchored(objectivePanel, new Vector2(0.5f, 1f), new Vector2(0, -68f), new Vector2(540, 62f),
                new Vector2(0.5f, 1f));
            objectiveTitle = CreateText("Objective Title", objectivePanel, 17, TextAnchor.MiddleLeft, new Color(0.4f, 0.9f, 1f));
            SetAnchored(objectiveTitle.rectTransform, new Vector2(0, 1), new Vector2(14, -7), new Vector2(220, 24), new Vector2(0, 1));
            objectiveStatus = CreateText("Objective Status", objectivePanel, 15, TextAnchor.MiddleRight, new Color(0.82f, 0.88f, 1f));
            SetAnchored(objectiveStatus.rectTransform, new Vector2(1, 1), new Vector2(-14, -7), new Vector2(290, 24), new Vector2(1, 1));
            // These fonts and sizes replace what CreateText set; a null UI font falls back to the
            // font passed to Initialize.
            objectiveTitle.font = AscentUiFonts.Emphasis ?? font;
            objectiveTitle.fontSize = 18;
            objectiveStatus.font = AscentUiFonts.Body ?? font;
            objectiveStatus.fontSize = 16;
            // A 512×12 progress track, 9 units up from the panel bottom, filled from the left.
            RectTransform objectiveTrack = CreatePanel("Objective Progress", objectivePanel, new Color(0.025f, 0.07f, 0.12f, 1f));
            SetAnchored(objectiveTrack, new Vector2(0.5f, 0f), new Vector2(0f, 9f), new Vector2(512f, 12f), new Vector2(0.5f, 0f));
            objectiveFill = CreatePanel("Objective Fill", objectiveTrack, new Color(0.24f, 0.85f, 1f)).GetComponent<Image>();
            objectiveFill.type = Image.Type.Filled;
            objectiveFill.fillMethod = Image.FillMethod.Horizontal;
            objectiveFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(objectiveFill.rectTransform, 1f);

            // Top-centred, 225 units down, 460×58. Both the panel image and its CanvasGroup keep
            // it out of raycasts.
            bossPrismSweepSafetyLostPanel = CreatePanel("Prism Sweep Safety Lost", overlayRoot,
                new Color(0.12f, 0.025f, 0.012f, 0.96f));
            SetAnchored(bossPrismSweepSafetyLostPanel, new Vector2(0.5f, 1f), new Vector2(0f, -225f),
                new Vector2(460f, 58f), new Vector2(0.5f, 1f));
            bossPrismSweepSafetyLostPanel.GetComponent<Image>().raycastTarget = false;
            bossPrismSweepSafetyLostCanvas = bossPrismSweepSafetyLostPanel.gameObject.AddComponent<CanvasGroup>();
            bossPrismSweepSafetyLostCanvas.interactable = false;
            bossPrismSweepSafetyLostCanvas.blocksRaycasts = false;
            // A 6-wide strip along the panel's left edge, covering its full 58-unit height.
            bossPrismSweepSafetyLostAccent = CreatePanel("Safety Lost Accent", bossPrismSweepSafetyLostPanel,
                new Color(1f, 0.36f, 0.12f)).GetComponent<Image>();
            bossPrismSweepSafetyLostAccent.raycastTarget = false;
            SetAnchored(bossPrismSweepSafetyLostAccent.rectTransform, new Vector2(0f, 0.5f), Vector2.zero,
                new Vector2(6f, 58f), new Vector2(0f, 0.5f));
            bossPrismSweepSafetyLostText = CreateText("Safety Lost Direction", bossPrismSweepSafetyLostPanel, 20,
                TextAnchor.MiddleCenter, new Color(1f, 0.82f, 0.64f));
            Stretch(bossPrismSweepSafetyLostText.rectTransform, 10f);
            bossPrismSweepSafetyLostText.fontStyle = FontStyle.Bold;
            bossPrismSweepSafetyLostPanel.gameObject.SetActive(false);

            // A small 88×32 tag anchored at the screen centre; its position must be set elsewhere
            // before it is shown. The panel, the accent and the text are all excluded from
            // raycasts.
            localHeroOcclusionPanel = CreatePanel("Hidden Local Hero Locator", overlayRoot,
                new Color(0.01f, 0.07f, 0.09f, 0.94f));
            SetAnchored(localHeroOcclusionPanel, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(88f, 32f), new Vector2(0.5f, 0.5f));
            localHeroOcclusionPanel.GetComponent<Image>().raycastTarget = false;
            localHeroOcclusionAccent = CreatePanel("Hero Locator Accent", localHeroOcclusionPanel,
                new Color(0.28f, 0.96f, 1f)).GetComponent<Image>();
            SetAnchored(localHeroOcclusionAccent.rectTransform, new Vector2(0f, 0.5f), new Vector2(3f, 0f),
                new Vector2(4f, 24f), new Vector2(0f, 0.5f));
            localHeroOcclusionAccent.raycastTarget = false;
            localHeroOcclusionText = CreateText("Hero Locator Text", localHeroOcclusionPanel, 16,
                TextAnchor.MiddleCenter, new Color(0.8f, 1f, 1f));
            Stretch(localHeroOcclusionText.rectTransform, 5f);
            localHeroOcclusionText.font = AscentUiFonts.Emphasis ?? font;
            localHeroOcclusionText.fontStyle = FontStyle.Bold;
            localHeroOcclusionText.raycastTarget = false;
            // Fixed label text; this element is never given other content here.
            localHeroOcclusionText.text = "내 위치";
            // Starts hidden, like most of the elements built above.
            localHeroOcclusionPanel.gameObject.SetActive(false);
        }
    }
}
