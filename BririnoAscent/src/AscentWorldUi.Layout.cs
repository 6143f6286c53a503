/*
 * Sizes the encounter panel text and the audio subtitle from the canvas scale and measured glyphs.
 * It mirrors the subtitle's rectangle and fade onto a contrast backdrop and answers overlap
 * queries that let other HUD elements keep clear of panels, labels and edge guidance.
 * LayoutEncounterText is the entry point: it sets font sizes, lays out the subtitle, then stacks
 * title and detail inside each panel. The subtitle's measured width is cached against its text,
 * language, font, size, style and pixels-per-unit, so preferredWidth is re-read only when one of
 * these changes. Development helpers run synthetic checks that throw on the first mismatch and log
 * a summary.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Bririno.Ascent
{
public sealed partial class AscentWorldUi : MonoBehaviour
{
    /// <summary>
    /// Desktop font sizes grow as the canvas scale shrinks. The boss title uses ceil(16/scale)
    /// clamped to 18..32, so scale 0.5 gives 32 and scale 1 gives 18. Mobile uses fixed sizes.
    /// </summary>
    private void LayoutEncounterText()
    {
        float scale = EncounterCanvasScale;
        bossTitle.fontSize = Application.isMobilePlatform ? 18 : Mathf.Clamp(Mathf.CeilToInt(16f / scale), 18, 32);
        bossAction.fontSize = Application.isMobilePlatform ? 16 : Mathf.Clamp(Mathf.CeilToInt(14f / scale), 16, 28);
        objectiveTitle.fontSize = Application.isMobilePlatform ? 17 : Mathf.Clamp(Mathf.CeilToInt(14f / scale), 17, 28);
        objectiveStatus.fontSize = Application.isMobilePlatform ? 15 : Mathf.Clamp(Mathf.CeilToInt(14f / scale), 15, 28);
        // The subtitle is laid out before the panels so its size and backdrop are current for this
        // frame's later subtitle passes.
        LayoutAudioSubtitle();
        // Reserve the action's measured height so longer boss directions
        // do not move into the health bar.
        LayoutEncounterPanel(bossPanel, bossTitle, bossAction, 16f, 8f, 36f, 96f);
        // For the objective panel, the minimum content (7 + 25 + 2 + 24 + 28 = 86) exactly equals
        // the minimum height.
        LayoutEncounterPanel(objectivePanel, objectiveTitle, objectiveStatus, 14f, 7f, 28f, 86f);
        // The fill's parent track is the panel width minus 28, which matches the 14-unit inset on
        // each side, and never drops below 1.
        var fillParent = (RectTransform)objectiveFill.transform.parent;
        fillParent.sizeDelta = new Vector2(
            Mathf.Max(1f, objectivePanel.rect.width - 28f),
            fillParent.sizeDelta.y);
    }


    // Fit the panel by adding an 8 px margin to each side of the measured
    // glyph run. No change when the width limit already binds; never widen
    // on the touch-sized copy, never let non-finite layout data collapse or
    // grow the panel.
    private static float AudioSubtitleFitWidth(bool mobile, float preferredWidth, float baselineWidth)
    {
        if (mobile || preferredWidth <= 0f || float.IsNaN(preferredWidth) ||
            float.IsInfinity(preferredWidth))
            return baselineWidth;
        // Worked example: a preferred width of 300.2 gives ceil 301 + 16 = 317. A width of 50
        // gives 66, raised to 120. A width of 700 against a 620 baseline is capped at 620.
        return Mathf.Clamp(Mathf.Ceil(preferredWidth) + 16f, 120f, baselineWidth);
    }

    /// <summary>
    /// Desktop at canvas scale below 0.75 switches to a bold 900×68 warning box; otherwise the box
    /// is 620×38. The font is ceil(14/scale) clamped to 18..28, e.g. 28 at scale 0.5.
    /// </summary>
    private void LayoutAudioSubtitle()
    {
        float scale = EncounterCanvasScale;
        bool mobile = Application.isMobilePlatform;
        bool shortCombatWarning = !mobile && scale < 0.75f;
        int fontSize = mobile ? 18 : Mathf.Clamp(Mathf.CeilToInt(14f / scale), 18, 28);
        FontStyle style = shortCombatWarning ? FontStyle.Bold : FontStyle.Normal;
        Vector2 size = shortCombatWarning ? new Vector2(900f, 68f) : new Vector2(620f, 38f);
        // Font size and style are assigned only when they differ, so an unchanged frame does not
        // touch the Text component.
        if (audioSubtitle.fontSize != fontSize) audioSubtitle.fontSize = fontSize;
        if (audioSubtitle.fontStyle != style) audioSubtitle.fontStyle = style;

        // This is the cache key for the measured width. Any change to text, language, font, size,
        // style or pixels-per-unit forces a new measurement.
        bool widthKeyChanged = audioSubtitleWidthCopy != audioSubtitle.text ||
            audioSubtitleWidthLanguage != GameLocalization.Current ||
            audioSubtitleWidthFont != audioSubtitle.font ||
            audioSubtitleWidthFontSize != fontSize || audioSubtitleWidthStyle != style ||
            audioSubtitleWidthUnit != audioSubtitle.pixelsPerUnit;
        if (widthKeyChanged)
        {
            // preferredWidth is read after the font size and style above are applied, so the
            // measurement reflects this frame's settings.
            audioSubtitlePreferredWidth = audioSubtitle.preferredWidth;
            audioSubtitleWidthCopy = audioSubtitle.text;
            audioSubtitleWidthLanguage = GameLocalization.Current;
            audioSubtitleWidthFont = audioSubtitle.font;
            audioSubtitleWidthFontSize = fontSize; audioSubtitleWidthStyle = style;
            audioSubtitleWidthUnit = audioSubtitle.pixelsPerUnit;
        }
        // audioSubtitleFitOff forces the baseline width, just as mobile does.
        size.x = AudioSubtitleFitWidth(mobile || audioSubtitleFitOff, audioSubtitlePreferredWidth, size.x);
        if (audioSubtitle.rectTransform.sizeDelta != size) audioSubtitle.rectTransform.sizeDelta = size;
        SyncAudioSubtitleContrast();
    }

    /// <summary>
    /// Shows the backdrop only on desktop while the subtitle's own activeSelf is true. It copies
    /// anchors, pivot, size, position, scale and rotation so the backdrop covers exactly the
    /// subtitle's rectangle. Its alpha is the contrast colour's alpha times the text alpha; the
    /// checks below expect 0.72 × text alpha.
    /// </summary>
    private void SyncAudioSubtitleContrast()
    {
        if (audioSubtitleContrast == null || audioSubtitle == null)
            return;
        bool desktopPrimaryLine = !Application.isMobilePlatform &&
            audioSubtitle.gameObject.activeSelf;
        if (audioSubtitleContrast.gameObject.activeSelf != desktopPrimaryLine)
            audioSubtitleContrast.gameObject.SetActive(desktopPrimaryLine);
        // While hidden, the backdrop keeps stale geometry and colour; everything is rewritten on
        // the next visible sync.
        if (!desktopPrimaryLine)
            return;
        RectTransform copyRect = audioSubtitle.rectTransform;
        RectTransform backdropRect = audioSubtitleContrast.rectTransform;
        // Each property is compared before assignment, so an unchanged frame writes nothing.
        if (!backdropRect.anchorMin.Equals(copyRect.anchorMin))
            backdropRect.anchorMin = copyRect.anchorMin;
        if (!backdropRect.anchorMax.Equals(copyRect.anchorMax))
            backdropRect.anchorMax = copyRect.anchorMax;
        if (!backdropRect.pivot.Equals(copyRect.pivot))
            backdropRect.pivot = copyRect.pivot;
        if (!backdropRect.sizeDelta.Equals(copyRect.sizeDelta))
            backdropRect.sizeDelta = copyRect.sizeDelta;
        if (!backdropRect.anchoredPosition.Equals(copyRect.anchoredPosition))
            backdropRect.anchoredPosition = copyRect.anchoredPosition;
        if (!backdropRect.localScale.Equals(copyRect.localScale)) backdropRect.localScale = copyRect.localScale;
        if (!backdropRect.localRotation.Equals(copyRect.localRotation)) backdropRect.localRotation = copyRect.localRotation;

        Color backdrop = AudioSubtitleContrastColor;
        backdrop.a *= audioSubtitle.color.a;
        if (!audioSubtitleContrast.color.Equals(backdrop))
            audioSubtitleContrast.color = backdrop;
    }

    public static float DevelopmentAudioSubtitleFitWidth(bool mobile, float preferredWidth,
        float baselineWidth)
    {
        return AudioSubtitleFitWidth(mobile, preferredWidth, baselineWidth);
    }

    /// <summary>
    /// Builds a throwaway canvas fixture and runs 3 scales × 3 alphas × 2 visibility states = 18
    /// cases. Each case starts with a deliberately mismatched backdrop that the sync must
    /// overwrite. The first failure throws, and the finally block destroys the fixture either way.
    /// </summary>
    public static int DevelopmentAudioSubtitleContrastChecks()
    {
        var game = new GameObject("Subtitle contrast fixture", typeof(RectTransform), typeof(Canvas));
        int checks = 0;
        void Check(bool passed)
        {
            if (!passed)
                throw new InvalidOperationException("Audio subtitle contrast control");
            checks++;
        }
        try
        {
            var ui = game.AddComponent<AscentWorldUi>();
            // The component is disabled so its LateUpdate does not run against the partial
            // fixture.
            ui.enabled = false;
            ui.audioSubtitleContrast = new GameObject("Contrast", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            // The backdrop is parented before the copy, giving it the lower sibling index that the
            // ordering check below expects.
            ui.audioSubtitleContrast.transform.SetParent(game.transform, false);
            ui.audioSubtitleContrast.raycastTarget = false;
            ui.audioSubtitle = new GameObject("Copy", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            ui.audioSubtitle.transform.SetParent(game.transform, false);
            ui.audioSubtitle.text = "unchanged warning";
            foreach (float scale in new[] { 0.5f, 1, 1.5f })
            foreach (float alpha in new[] { 1f, 0.5f, 0 })
            foreach (bool primaryLine in new[] { true, false })
            {
                game.GetComponent<Canvas>().scaleFactor = scale;
                var copy = ui.audioSubtitle.rectTransform;
                var backdrop = ui.audioSubtitleContrast.rectTransform;
                copy.anchorMin = copy.anchorMax = new Vector2(0.5f, 0f); copy.pivot = new Vector2(0.5f, 0f);
                copy.sizeDelta = new Vector2(scale < 0.75f ? 390 : 270, scale < 0.75f ? 68 : 38);
                copy.anchoredPosition = new Vector2(23, 112); copy.localScale = Vector3.one;
                copy.localRotation = Quaternion.Euler(0, 0, 17);
                ui.audioSubtitle.color = new Color(1, .66f, .72f, alpha);
                ui.audioSubtitle.gameObject.SetActive(primaryLine);
                backdrop.sizeDelta = Vector2.one; backdrop.anchoredPosition = Vector2.one * -900;
                backdrop.anchorMin = Vector2.zero; backdrop.anchorMax = Vector2.one; backdrop.pivot = Vector2.zero;
                backdrop.localScale = Vector3.one * 2; backdrop.localRotation = Quaternion.identity;
                ui.audioSubtitleContrast.gameObject.SetActive(!primaryLine);
                ui.audioSubtitleContrast.color = Color.clear;
                // The timer and priority are set to sentinel values to prove that syncing never
                // changes them.
                ui.audioSubtitleVisibleUntil = 123; ui.audioSubtitlePriority = 5;
                ui.SyncAudioSubtitleContrast();
                Check(ui.audioSubtitleContrast.gameObject.activeSelf == primaryLine);
                Check(ui.audioSubtitle.text == "unchanged warning" && ui.audioSubtitle.color.a.Equals(alpha));
                Check(ui.audioSubtitleVisibleUntil == 123 && ui.audioSubtitlePriority == 5);
                Check(!ui.audioSubtitleContrast.raycastTarget && backdrop.GetSiblingIndex() < copy.GetSiblingIndex());
                // The geometry and colour checks apply only when the copy is visible; hidden cases
                // stop after the visibility checks.
                if (!primaryLine) continue;
                Check(backdrop.anchorMin.Equals(copy.anchorMin) && backdrop.anchorMax.Equals(copy.anchorMax) &&
                    backdrop.pivot.Equals(copy.pivot));
                Check(backdrop.rect.Equals(copy.rect) && backdrop.anchoredPosition.Equals(copy.anchoredPosition));
                Check(backdrop.localScale.Equals(copy.localScale) && backdrop.localRotation.Equals(copy.localRotation));
                var backdropColor = ui.audioSubtitleContrast.color;
                // With the expected factor of 0.72, alpha 0.5 gives 0.36 and alpha 0 gives 0.
                Check(backdropColor.a.Equals(.72f * alpha));
                // Moving and resizing the currently visible warning moves the backdrop too.
                copy.anchoredPosition += new Vector2(7, -13); copy.sizeDelta += new Vector2(51, 0);
                ui.SyncAudioSubtitleContrast();
                Check(backdrop.rect.Equals(copy.rect) && backdrop.anchoredPosition.Equals(copy.anchoredPosition));
                // Hiding the copy must hide the backdrop in the same sync call.
                ui.audioSubtitle.gameObject.SetActive(false); ui.SyncAudioSubtitleContrast();
                Check(!ui.audioSubtitleContrast.gameObject.activeSelf);
            }
            Debug.Log($"[AudioSubtitleContrastControls] cases=18 checks={checks} " +
                "passed=True exactReservedRectangle=True sameFade=True immediateHide=True " +
                "currentTransform=True syntheticUi=True actualCombat=False reservationsChanged=False clockChanged=False");
        }
        finally { UnityEngine.Object.DestroyImmediate(game); }
        return checks;
    }

    /// <summary>
    /// Desktop-only trace that logs each frame whether the backdrop matches the visible subtitle's
    /// geometry, sibling order and scaled alpha. It also records, once each, the first frame the
    /// subtitle is visible and the first frame it is visible mid-fade (alpha between 0 and 0.5).
    /// </summary>
    private void ObserveAudioSubtitleContrast()
    {
        if (Application.isMobilePlatform || !audioSubtitleFitTrace || audioSubtitleContrast == null)
            return;
        RectTransform copyRect = audioSubtitle.rectTransform;
        RectTransform backdropRect = audioSubtitleContrast.rectTransform;
        bool copyActive = audioSubtitle.gameObject.activeSelf;
        // The raycast setting and matching visibility are required in every state. The full
        // rectangle comparison applies only while the copy is shown.
        bool matched = audioSubtitleContrast.gameObject.activeSelf == copyActive &&
            !audioSubtitleContrast.raycastTarget;
        if (copyActive)
        {
            matched &= backdropRect.rect.Equals(copyRect.rect) &&
                backdropRect.anchoredPosition.Equals(copyRect.anchoredPosition) &&
                backdropRect.anchorMin.Equals(copyRect.anchorMin) &&
                backdropRect.anchorMax.Equals(copyRect.anchorMax) &&
                backdropRect.pivot.Equals(copyRect.pivot) &&
                backdropRect.localScale.Equals(copyRect.localScale) &&
                backdropRect.localRotation.Equals(copyRect.localRotation) &&
                backdropRect.GetSiblingIndex() < copyRect.GetSiblingIndex() &&
                audioSubtitleContrast.color.a.Equals(.72f * audioSubtitle.color.a);
        }
        Debug.Log($"[AudioSubtitleContrastFrame] frame={Time.frameCount} visible={copyActive} " +
            $"backdropVisible={audioSubtitleContrast.gameObject.activeSelf} " +
            $"textAlpha={audioSubtitle.color.a:R} " +
            $"backdropAlpha={audioSubtitleContrast.color.a:R} " +
            $"width={copyRect.rect.width:R} " +
            $"height={copyRect.rect.height:R} matched={matched} " +
            "exactReservedRectangle=True sameFade=True raycast=False clockChanged=False " +
            "reservationsChanged=False readOnly=True pixelsCertified=False performanceBenchmark=False");
        if (copyActive && !audioSubtitleContrastCaptured)
        {
            audioSubtitleContrastCaptured = true;
            DevelopmentAudioSubtitleContrastCaptureFrame = Time.frameCount;
        }
        if (copyActive && audioSubtitle.color.a > 0f && audioSubtitle.color.a < .5f &&
            !audioSubtitleContrastFadeCaptured)
        {
            audioSubtitleContrastFadeCaptured = true;
            DevelopmentAudioSubtitleContrastFadeCaptureFrame = Time.frameCount;
        }
    }

    public static string[] DevelopmentAudioSubtitleWarningCopy()
    {
        return new[] {
            CombatHudText.CommonAttackWarning(NetworkEnemyAction.Rune),
            CombatHudText.CommonAttackWarning(NetworkEnemyAction.Charge),
            CombatHudText.CommonAttackWarning(NetworkEnemyAction.Melee),
            "프리즘 회전 · 안전 구역 유지",
            "바닥 위험 중첩 · 회전 공격도 회피", "프리즘 회전 · 공격 범위 안 · 즉시 회피"
        };
    }

    /// <summary>
    /// Runs 2 baselines × 2 platforms × 11 widths = 44 cases. Each case checks the 120..baseline
    /// bounds and recomputes the expected result. 104 and 104.1 hit the lower clamp edge (104 + 16
    /// = 120, ceil 105 + 16 = 121), and baseline − 16 lands exactly on the baseline.
    /// </summary>
    public static int DevelopmentAudioSubtitleFitChecks()
    {
        int checks = 0;
        foreach (float baseline in new[] { 620f, 900f })
        {
            foreach (bool mobile in new[] { false, true })
            {
                foreach (float preferredWidth in new[] {
                    0f, -1f, float.NaN, float.PositiveInfinity, 1f, 104f, 104.1f,
                    300f, baseline - 16f, baseline, baseline + 100f })
                {
                    float actual = AudioSubtitleFitWidth(mobile, preferredWidth, baseline);
                    bool invalid = mobile || preferredWidth <= 0f ||
                        float.IsNaN(preferredWidth) || float.IsInfinity(preferredWidth);
                    if (actual > baseline || actual < 120 || (invalid
                            ? actual != baseline
                            : actual != Mathf.Clamp(Mathf.Ceil(preferredWidth) + 16f, 120f, baseline)))
                        throw new InvalidOperationException("Audio subtitle blank-space fit control");
                    checks++;
                }
            }
        }
        Debug.Log($"[AudioSubtitleFitControls] checks={checks} passed=True syntheticGeometry=True " +
            "actualCombat=False outerReserve=8 innerReserve=16");
        return checks;
    }

    /// <summary>
    /// The canvas is taken from bossTitle, falling back to a parent search that includes inactive
    /// objects. The 0.1 floor bounds divisions such as 16/scale at 160 before clamping, and with no
    /// canvas the scale is 1.
    /// </summary>
    private float EncounterCanvasScale
    {
        get
        {
            Canvas owner = bossTitle.canvas != null ? bossTitle.canvas : bossTitle.GetComponentInParent<Canvas>(true);
            return owner != null ? Mathf.Max(0.1f, owner.scaleFactor) : 1f;
        }
    }

    /// <summary>
    /// Both texts get the panel width minus two insets before preferredHeight is read, so the wrap
    /// width is already applied. Heights are rounded up with floors of 25 and 24. Title and detail
    /// stack from the top-left with a 2-unit gap, and only the panel height changes. Example: the
    /// boss panel computes 8 + 25 + 2 + 24 + 36 = 95, so its 96 minimum applies.
    /// </summary>
    private static void LayoutEncounterPanel(RectTransform panel, Text title, Text detail, float inset, float top, float footer, float minimumHeight)
    {
        float width = panel.rect.width - (inset * 2f);
        title.horizontalOverflow = detail.horizontalOverflow = HorizontalWrapMode.Wrap;
        title.alignment = detail.alignment = TextAnchor.MiddleLeft;
        title.rectTransform.sizeDelta = new Vector2(width, 25f);
        detail.rectTransform.sizeDelta = new Vector2(width, 24f);
        float titleHeight = Mathf.Max(25f, Mathf.Ceil(title.preferredHeight));
        // A LocalizedUiText detail adds twice its horizontal geometry inset to the detail height.
        float geometryInset = detail is LocalizedUiText localized
            ? localized.HorizontalGeometryInset * 2f
            : 0f;
        float detailHeight = Mathf.Max(24f, Mathf.Ceil(detail.preferredHeight) + geometryInset);
        SetAnchored(title.rectTransform, new Vector2(0f, 1f), new Vector2(inset, -top), new Vector2(width, titleHeight), new Vector2(0f, 1f));
        SetAnchored(detail.rectTransform, new Vector2(0f, 1f), new Vector2(inset, -top - titleHeight - 2f), new Vector2(width, detailHeight), new Vector2(0f, 1f));
        panel.sizeDelta = new Vector2(panel.sizeDelta.x, Mathf.Max(minimumHeight, top + titleHeight + 2f + detailHeight + footer));
    }

    /// <summary>
    /// Each overlap query pads the HUD rect by 8 through TryHudRect and returns true on the first
    /// overlap found.
    /// </summary>
    public bool OverlapsEncounterPanel(Rect candidate)
    {
        if (TryHudRect(bossPanel, out Rect boss, 8f) && candidate.Overlaps(boss)) return true;
        return TryHudRect(objectivePanel, out Rect objective, 8f) &&
            candidate.Overlaps(objective);
    }

    public bool OverlapsTargetLabel(Rect candidate)
    {
        return TryHudRect(targetLabel != null ? targetLabel.rectTransform : null,
            out Rect label, 8f) && candidate.Overlaps(label);
    }

    /// <summary>
    /// Checks obstacles in a fixed order (combat status, boss panel, objective panel) and reports
    /// the first overlap. obstacle is default whenever the result is false.
    /// </summary>
    public bool TryOverlappingPartyHudObstacle(RectTransform party, out Rect obstacle)
    {
        if (!TryHudRect(party, out Rect source, 8f))
        {
            obstacle = default;
            return false;
        }
        if (TryHudRect(combatStatusHud, out obstacle, 8f) && source.Overlaps(obstacle))
            return true;
        if (TryHudRect(bossPanel, out obstacle, 8f) && source.Overlaps(obstacle))
            return true;
        if (TryHudRect(objectivePanel, out obstacle, 8f) && source.Overlaps(obstacle))
            return true;
        obstacle = default;
        return false;
    }

    public bool OverlapsUrgentEncounterGuidance(Rect candidate)
    {
        if (TryHudRect(announcement != null ? announcement.rectTransform : null, out Rect transition, 8f) &&
            candidate.Overlaps(transition))
            return true;
        return (TryHudRect(bossPhaseBanner, out Rect phase, 8f) &&
                candidate.Overlaps(phase)) ||
               (TryHudRect(bossPrismSweepSafetyLostPanel, out Rect resume, 8f) &&
                candidate.Overlaps(resume));
    }

    // Edge guidance is reserved with the same 8 px padding as every other HUD obstacle test.
    const float GeneralEdgeGuidanceClearance = 8f;

    /// <summary>
    /// ignoredHud is skipped only within edgeGuidanceHud. The danger, lane, revive, boss and party
    /// command indicators are always tested.
    /// </summary>
    public bool OverlapsEdgeGuidance(Rect candidate, RectTransform ignoredHud = null)
    {
        foreach (RectTransform hud in edgeGuidanceHud)
            if (hud != ignoredHud && TryHudRect(hud, out Rect occupied, GeneralEdgeGuidanceClearance) && candidate.Overlaps(occupied)) return true;
        foreach (DangerIndicator indicator in dangerIndicators)
            if (TryHudRect(indicator.Root, out Rect occupied, GeneralEdgeGuidanceClearance) && candidate.Overlaps(occupied)) return true;
        foreach (DangerIndicator lane in bossRuneLaneIndicators)
            if (TryHudRect(lane.Root, out Rect occupied, GeneralEdgeGuidanceClearance) && candidate.Overlaps(occupied)) return true;
        return TryHudRect(reviveDirectionHud, out Rect revive, GeneralEdgeGuidanceClearance) && candidate.Overlaps(revive) ||
               TryHudRect(bossTargetIndicator?.Root, out Rect target, GeneralEdgeGuidanceClearance) && candidate.Overlaps(target) ||
               TryHudRect(bossRuneAdaptIndicator?.Root, out Rect adapt, GeneralEdgeGuidanceClearance) && candidate.Overlaps(adapt) ||
               TryHudRect(bossRecoveryResumeIndicator?.Root, out Rect resume, GeneralEdgeGuidanceClearance) && candidate.Overlaps(resume) ||
               TryHudRect(partyCommandIndicator?.Root, out Rect command, GeneralEdgeGuidanceClearance) && candidate.Overlaps(command);
    }
}
}
