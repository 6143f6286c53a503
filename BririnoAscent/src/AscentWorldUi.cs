/*
 * Part of a MonoBehaviour that holds the world-space combat HUD's layout state, read-only status
 * flags and pure placement maths for companion labels. Most public properties are derived on
 * demand: they check whether an indicator or panel is active and, for the "Framed" checks, whether
 * its bounds in safeRoot space lie wholly inside safeRoot's rect. The companion helpers place a
 * label of a given size in lanes stacked above or below an origin, one label height plus an 8 px
 * gap apart, kept at least 8 px inside the search bounds. Side (horizontal) and fine (vertical)
 * offsets are then tried inside fixed limits. Lane-history checks decide whether last frame's
 * placement may carry over, so a label does not jump while nothing around it has changed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        const float BossRecoveryHandoffNetworkWait = 0.65f;
        RectTransform fullCombatGuideHud;
        string targetCaptionMeasuredCopy;
        Font targetCaptionMeasuredFont;
        FontStyle targetCaptionMeasuredStyle;
        float targetCaptionMeasuredUnit;
        float targetCaptionMeasuredSafeWidth;
        float targetCaptionMeasuredScale;
        int targetCaptionMeasuredDesired;
        int targetCaptionCandidateFont;
        Vector2 targetCaptionBaselineSize;
        Vector2 targetCaptionCandidateSize;
        bool targetCaptionMeasurementValid;
        Vector2 targetCaptionWrappedSize;
        bool targetCaptionWrappedValid;
        bool targetCaptionMeasuredWrap;
        bool developmentTargetSingleLineFixture;
        bool targetDamageEnvelopeReserved;
        bool targetDamagePlacementFallback;
        bool developmentOriginPlacementFixture;
        public bool TargetTextReadableEnabled { get; private set; }
        public bool TargetTextSingleLine12Enabled { get; private set; }
        public bool DevelopmentTargetWrappedApplied { get; private set; }
        public bool DevelopmentTargetAnchoredApplied { get; private set; }
        public Vector2 DevelopmentTargetAnchoredBaseline { get; private set; }
        public Vector2 DevelopmentTargetAnchoredBaselineSize { get; private set; }
        public int DevelopmentTargetCaptionMeasurements { get; private set; }
        /// <summary>
        /// True when the anchored fixture is off. Otherwise the font size must lie in (17, 28], x
        /// must equal the baseline exactly, and the lower edge (anchored y minus half the height)
        /// must match the baseline's lower edge within 0.001. A growing label therefore keeps its
        /// bottom fixed: with baseline y 100 and baseline height 40 the edge is 80, so a label 60
        /// high must sit at y 110.
        /// </summary>
        public bool DevelopmentTargetAnchoredContract => !DevelopmentTargetAnchoredApplied ||
            (targetLabel.fontSize > 17 && targetLabel.fontSize <= 28 &&
            targetLabel.rectTransform.anchoredPosition.x == DevelopmentTargetAnchoredBaseline.x &&
            Mathf.Abs(targetLabel.rectTransform.anchoredPosition.y - targetLabel.rectTransform.sizeDelta.y * 0.5f - DevelopmentTargetAnchoredBaseline.y + DevelopmentTargetAnchoredBaselineSize.y * 0.5f) < 0.001f);
        int companionRoutedSamples;
        int companionRoutedErrors;
        int companionRoutedRetainedSamples;
        ProtectedCharacterLocatorHud companionRouteLocator;
        int companionRouteFinalSamples;
        int companionRouteFinalErrors;
        int companionRouteFinalCandidates;
        int companionRouteFinalVisible;
        int companionRouteFinalMerged;
        int companionRouteFinalBadgeBlocks;
        int companionRouteFinalLineBlocks;
        int companionRouteVisibleStraightSamples;
        int companionRouteVisibleStraightBlocks;
        int companionLineGeometryPairs;
        int companionLineGeometryOutlineHits;
        int companionLineGeometryStrokeHits;
        int companionLineGeometryMarginHits;
        int companionLineGeometryAabbOnlyPairs;
        int companionLineGeometryErrors;
        int companionRouteVisibleStraightBadgeBlocks;
        int companionRouteVisibleStraightLineBlocks;
        public int DevelopmentCompanionLeaderActivationChanges { get; private set; }
        public int DevelopmentCompanionLeaderForcedResets { get; private set; }
        public int DevelopmentCompanionLeaderGeometryRequests { get; private set; }
        public int DevelopmentCompanionBackdropGeometryRequests { get; private set; }
        public int DevelopmentCompanionBackdropGeometryWrites { get; private set; }
        public int DevelopmentCompanionStatusSizeResetRequests { get; private set; }
        public int DevelopmentCompanionStatusSizeResetsAvoided { get; private set; }
        public int DevelopmentCompanionLeaderGeometryWrites { get; private set; }
        public int DevelopmentCompanionLateLocatorHidden { get; private set; }
        public int DevelopmentCompanionLateLineHidden { get; private set; }
        public int DevelopmentCompanionLateStatusHidden { get; private set; }
        int warningLayoutFrame;
        Vector2Int warningLayoutScreen;
        Rect warningLayoutSafe;
        Rect warningLayoutPixelRect;
        float warningLayoutScale;
        Vector2 warningLayoutDisplay;
        int targetAssociationRecipient;
        int companionStatusLayoutFrame;
        Vector2 targetAssociationProjected;
        Vector2 targetAssociationPreferred;
        bool targetBackdropCoordinateTrace;
        int targetBackdropSyncFrame;
        int targetBackdropCopyCorrections;
        bool targetBackdropSyncCorrected;
        int targetBackdropCopySamples;
        int targetBackdropUnchangedCopies;
        int targetBackdropExactErrors;
        int targetBackdropUnchangedLabelChecks;
        bool targetBackdropSyncUnchanged;
        Vector2 targetBackdropSyncLabel;
        Vector2 targetBackdropSyncBackground;
        Vector2 targetBackdropSyncSize;
        Vector2 targetBackdropPrevious;
        Vector2 targetBackdropPreviousSize;
        Vector2 targetBackdropAfterCopy;
        Vector3 targetBackdropSyncLabelLocal;
        Vector3 targetBackdropSyncBackgroundLocal;
        Vector2 targetBackdropLastRequestedPosition;
        bool targetBackdropHasRequestedPosition;
        int developmentRescueActorsFrame;
        LocalizedUiText developmentPlayerRescueLabel;
        RectTransform companionLeaderLayer;
        RectTransform reviveDirectionHud;
        Func<Vector2> reviveDirection;
        int companionFixedHudCornerReads;
        bool developmentOriginSnapshotFixture;
        RectTransform partyHud;
        Action refreshConnectionNoticeLayout;
        Action refreshRecoveryNoticeLayout;
        DangerIndicator partyCommandIndicator;
        DangerIndicator bossTargetIndicator;
        DangerIndicator bossRuneAdaptIndicator;
        DangerIndicator bossRecoveryResumeIndicator;
        BossPrismSweepSafeMarker bossPrismSweepWorldMarker;
        EnemyAgent bossPrismSweepWorldMarkerSource;
        const float SweepSafeRouteHintReleaseSeconds = 0.14f;
        float sweepSafeRouteHintVisibleUntil;
        RectTransform bossPrismSweepSafetyLostPanel;
        CanvasGroup bossPrismSweepSafetyLostCanvas;
        Image bossPrismSweepSafetyLostAccent;
        Text bossPrismSweepSafetyLostText;
        bool bossPrismSweepSafetyLostWasActive;
        bool bossPrismSweepFloorConflictHudActive;
        public int EnemyBarsVisible { get; private set; }
        public int EnemyBarOverlapResolutions { get; private set; }
        public int EnemyBarResidualOverlaps { get; private set; }
        public bool TargetEnemyBarPrioritized { get; private set; }
        public bool TargetEnemyBarContrastReady { get; private set; }
        public int PartyCommandIndicatorUpdates { get; private set; }
        public int PartyCommandOffscreenPresentations { get; private set; }
        public int BossTargetOffscreenPresentations { get; private set; }
        public int BossRuneAdaptOffscreenPresentations { get; private set; }
        public int BossRecoveryResumeOffscreenPresentations { get; private set; }
        public int BossRecoveryResumeHandoffPresentations { get; private set; }
        public int BossRecoveryResumeHandoffTimeouts { get; private set; }
        public int OffscreenThreatIndicatorsVisible { get; private set; }
        public int BossRuneLaneGuidanceActiveCount { get; private set; }
        public int BossRuneTargetGuidanceActiveCount { get; private set; }
        public int BossRunePressureGuidanceActiveCount { get; private set; }
        /// <summary>
        /// Reads activeSelf, the indicator's own flag, so this can report true while a parent
        /// object is hidden.
        /// </summary>
        public bool BossTargetIndicatorActive => bossTargetIndicator != null && bossTargetIndicator.Root.gameObject.activeSelf;
        public HeroRoleId BossTargetIndicatorRole { get; private set; }
        public bool BossRuneAdaptOffscreenActive => bossRuneAdaptIndicator != null && bossRuneAdaptIndicator.Root.gameObject.activeSelf;
        public string BossRuneAdaptOffscreenText => BossRuneAdaptOffscreenActive ? bossRuneAdaptIndicator.Label.text : string.Empty;
        /// <summary>
        /// Both corners of the indicator's bounds, converted into safeRoot space, must fall inside
        /// safeRoot's rect. A partly clipped indicator reports false.
        /// </summary>
        public bool BossRuneAdaptOffscreenFramed => BossRuneAdaptOffscreenActive && safeRoot != null && safeRoot.rect.Contains(RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, bossRuneAdaptIndicator.Root).min) && safeRoot.rect.Contains(RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, bossRuneAdaptIndicator.Root).max);
        public bool BossRecoveryResumeOffscreenActive => bossRecoveryResumeIndicator != null && bossRecoveryResumeIndicator.Root.gameObject.activeSelf;
        public string BossRecoveryResumeOffscreenText => BossRecoveryResumeOffscreenActive ? bossRecoveryResumeIndicator.Label.text : string.Empty;
        public bool BossRecoveryResumeOffscreenFramed => BossRecoveryResumeOffscreenActive && safeRoot != null && safeRoot.rect.Contains(RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, bossRecoveryResumeIndicator.Root).min) && safeRoot.rect.Contains(RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, bossRecoveryResumeIndicator.Root).max);
        public bool BossRecoveryResumeLayoutCollisionFree { get; private set; }
        public bool BossRecoveryResumeHandoffActive { get; private set; }
        /// <summary>
        /// Pending means the off-screen resume indicator is shown but the handoff has not started
        /// yet. It also needs the handoff action to be a prism cage or prism sweep and the network
        /// recovery grace to have run out, so pending and active are never both true.
        /// </summary>
        public bool BossRecoveryResumeHandoffPending => BossRecoveryResumeOffscreenActive && !BossRecoveryResumeHandoffActive &&
            (bossRecoveryResumeHandoffAction == NetworkEnemyAction.BossPrismCage || bossRecoveryResumeHandoffAction == NetworkEnemyAction.BossPrismSweep) &&
            NetworkEnemyAgent.BossRecoveryResumeGraceRemaining <= 0f;
        public string BossRecoveryResumeHandoffText => BossRecoveryResumeHandoffActive ? bossRecoveryResumeIndicator.Label.text : string.Empty;
        public string BossRecoveryResumeSweepGuidance { get; private set; }
        public bool BossPrismSweepWorldGuidanceActive => bossPrismSweepWorldMarker != null && bossPrismSweepWorldMarker.Active;
        public string BossPrismSweepWorldGuidanceQuadrant => BossPrismSweepWorldGuidanceActive ? BossPrismSweepSafeMarker.LastQuadrant : string.Empty;
        /// <summary>
        /// The arrival and floor-conflict modes reuse the safety-lost panel and check
        /// activeInHierarchy, so a hidden parent makes them false.
        /// </summary>
        public bool BossPrismSweepArrivalHudActive => bossPrismSweepArrivalHudActive && bossPrismSweepSafetyLostPanel != null && bossPrismSweepSafetyLostPanel.gameObject.activeInHierarchy;
        public bool BossPrismSweepFloorConflictHudActive => bossPrismSweepFloorConflictHudActive && bossPrismSweepSafetyLostPanel != null && bossPrismSweepSafetyLostPanel.gameObject.activeInHierarchy;
        /// <summary>
        /// The safety-lost mode is whatever the shared panel shows when neither of the other two
        /// mode flags is set. Unlike those two, it checks activeSelf.
        /// </summary>
        public bool BossPrismSweepSafetyLostHudActive => !bossPrismSweepArrivalHudActive && !bossPrismSweepFloorConflictHudActive && bossPrismSweepSafetyLostPanel != null && bossPrismSweepSafetyLostPanel.gameObject.activeSelf;
        public string BossPrismSweepSafetyLostHudText => BossPrismSweepSafetyLostHudActive ? bossPrismSweepSafetyLostText.text : string.Empty;
        public int BossPrismSweepSafetyLostHudPresentations { get; private set; }
        public int BossPrismSweepSafetyLostHudReleases { get; private set; }
        public int BossPrismSweepSafetyLostHudUpdates { get; private set; }
        public float BossPrismSweepSafetyLostHudDistance { get; private set; }
        public float BossPrismSweepSafetyLostHudRemaining { get; private set; }
        public bool BossPrismSweepSafetyLostHudFits => BossPrismSweepSafetyLostHudActive && SweepGuidanceTextFits;
        /// <summary>
        /// Allows 1 unit of slack on each axis, so rounding in the preferred size does not mark
        /// fitting text as overflowing. A missing text component counts as not fitting.
        /// </summary>
        bool SweepGuidanceTextFits => bossPrismSweepSafetyLostText != null &&
            bossPrismSweepSafetyLostText.preferredWidth <= bossPrismSweepSafetyLostText.rectTransform.rect.width + 1f &&
            bossPrismSweepSafetyLostText.preferredHeight <= bossPrismSweepSafetyLostText.rectTransform.rect.height + 1f;
        public bool BossPrismSweepSafetyLostHudFramed
        {
            get
            {
                // Returns false early if the panel is not in safety-lost mode or there is no safe
                // root to measure against.
                if (!BossPrismSweepSafetyLostHudActive || safeRoot == null) return false;
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot,
                    bossPrismSweepSafetyLostPanel);
                return safeRoot.rect.Contains(bounds.min) && safeRoot.rect.Contains(bounds.max);
            }
        }
        public float BossRecoveryResumeHandoffPositionDelta { get; private set; }
        public int EdgeGuidanceLayoutActiveCount { get; private set; }
        public int EdgeGuidanceOverlapResolutions { get; private set; }
        public int EdgeGuidanceResidualOverlaps { get; private set; }
        public int EdgeGuidancePeakVisible { get; private set; }
        public bool BossRuneAdaptLayoutCollisionFree { get; private set; }
        public bool BossCombatHudActive => bossPanel != null && bossPanel.gameObject.activeInHierarchy;
        public bool LocalHeroOcclusionLocatorActive => localHeroOcclusionPanel != null && localHeroOcclusionPanel.gameObject.activeInHierarchy;
        AscentGame game;
        RectTransform safeRoot;
        RectTransform overlayRoot;
        Text announcement;
        Text audioSubtitle;
        Image audioSubtitleContrast;
        Text targetLabel;
        Image targetLabelBackdrop;
        RectTransform localHeroOcclusionPanel;
        Text localHeroOcclusionText;
        Image localHeroOcclusionAccent;
        Text killConfirmation;
        RectTransform bossPhaseBanner;
        CanvasGroup bossPhaseBannerGroup;
        Image bossPhaseBannerAccent;
        Text bossPhaseBannerTitle;
        Text bossPhaseBannerSubtitle;
        RectTransform bossPanel;
        Image bossChip;
        Image bossFill;
        Image bossWeakPointFill;
        Text bossTitle;
        Text bossAction;
        RectTransform objectivePanel;
        RectTransform combatStatusHud;
        Image objectiveFill;
        Text objectiveTitle;
        Text objectiveStatus;
        string lastObjectiveStatusSource;
        Font font;
        float audioSubtitleVisibleUntil;
        int audioSubtitlePriority;
        NetworkEnemyAction audioSubtitleAction;
        EnemyAgent audioSubtitleSource;
        int audioSubtitleSourceRevision;
        string audioSubtitleDirectionLabel;
        string audioSubtitleBaseLabel;
        string audioSubtitleRenderedDirectionLabel;
        string audioSubtitleRenderedLabel;
        bool audioSubtitleRenderedRecentSweep;
        string audioSubtitleWidthCopy;
        Font audioSubtitleWidthFont;
        int audioSubtitleWidthFontSize;
        FontStyle audioSubtitleWidthStyle;
        float audioSubtitleWidthUnit;
        float audioSubtitlePreferredWidth;
        bool audioSubtitleFitBenefitCaptured;
        bool audioSubtitleContrastCaptured;
        bool audioSubtitleContrastFadeCaptured;
        EnemyAgent bossBarTarget;
        float bossDamageDelay;
        float killConfirmationVisibleUntil;
        bool developmentCleanCapture;
        float bossPhaseBannerStartTime;
        float bossPhaseBannerVisibleUntil;
        int lastPartyCommandPresentationSequence;
        int lastOffscreenPartyCommandSequence;
        int finisherBossReward;
        bool bossTargetWasOffscreen;
        bool bossRuneAdaptWasOffscreen;
        int lastOffscreenBossRuneAdaptSequence;
        bool bossRecoveryResumeWasOffscreen;
        int lastOffscreenBossRecoveryResumeSequence;
        NetworkEnemyAction bossRecoveryResumeHandoffAction;
        Vector3 bossRecoveryResumeHandoffPosition;
        Vector2 bossRecoveryResumeHandoffEdge;
        float bossRecoveryResumeHandoffUntil;
        bool bossRecoveryResumeHandoffStarted;
        int lastBossRecoveryResumeHandoffSequence;
        bool bossPrismSweepArrivalHudActive;
        bool developmentPartyCommandNoticePreview;
        bool developmentPartyCommandNoticeBoss;
        string developmentPartyCommandNoticeCopy;
        bool developmentBossHeadingPreview;
        bool developmentBossOutcomePreview;
        bool developmentSpecialistPreview; string developmentSpecialistRawNotice;
        string developmentSpecialistName;
        int developmentSpecialistPhase;
        string developmentBossOutcomeCopy;
        string developmentBossOutcomeDetail;
        string developmentBossHeadingName;
        int developmentBossHeadingPhase;
        /// <summary>
        /// Avoidance of subtitles applies only when it is allowed and the app is not on a mobile
        /// platform.
        /// </summary>
        bool CompanionSubtitleAvoidanceEnabled => UseCompanionSubtitleAvoidance(Application.isMobilePlatform, companionSubtitleAvoidanceAllowed);
        static bool UseCompanionSubtitleAvoidance(bool mobile, bool allowed) => allowed && !mobile;
        /// <summary>
        /// A rescue placement never conflicts with a subtitle. Otherwise a conflict needs a visible
        /// subtitle whose rect overlaps the candidate.
        /// </summary>
        static bool CompanionSubtitleConflict(bool rescue, Rect candidate, bool subtitleVisible, Rect subtitle) => !rescue && subtitleVisible && candidate.Overlaps(subtitle);
        /// <summary>
        /// Each toggle below is off on mobile platforms, or when its own opt-out flag is set.
        /// </summary>
        bool CompanionStablePlacementEnabled => !Application.isMobilePlatform && !companionStablePlacementOff;
        bool CompanionNearestLaneEnabled => !Application.isMobilePlatform && !companionNearestLaneOff;
        bool CompanionOriginHandoffEnabled => !Application.isMobilePlatform && !companionOriginHandoffOff;
        bool CompanionSideEscapeEnabled => !Application.isMobilePlatform && !companionSideEscapeOff;
        bool CompanionSideHandoffEnabled => !Application.isMobilePlatform && !companionSideHandoffOff;
        bool CompanionFinePlacementEnabled => !Application.isMobilePlatform && !companionFinePlacementOff;
        bool CompanionFineHandoffEnabled => !Application.isMobilePlatform && !companionFineHandoffOff;
        bool CompanionFineRefinementEnabled => !Application.isMobilePlatform && !companionFineRefinementOff;
        /// <summary>
        /// Largest vertical nudge allowed for fine placement: half of one lane step (label height
        /// plus 8). Example: a 40-high label may move at most 24.
        /// </summary>
        static float CompanionFineLimit(Vector2 size) => (size.y + 8f) * 0.5f;
        /// <summary>
        /// These toggles form chains. Origin reselection needs both fine placement and fine
        /// handoff, saturated refinement needs fine refinement, and first-safe endpoints need
        /// saturated refinement.
        /// </summary>
        bool CompanionOriginFineReselectionEnabled => CompanionFinePlacementEnabled && CompanionFineHandoffEnabled && !companionOriginFineReselectionOff;
        bool CompanionOriginSaturatedRefinementEnabled => CompanionFineRefinementEnabled && !companionOriginSaturatedRefinementOff;
        bool CompanionOriginFirstSafeEndpointsEnabled => CompanionOriginSaturatedRefinementEnabled && !companionOriginFirstSafeEndpointsOff;
        /// <summary>
        /// Tries to slide a label in its lane toward lane 0's height, by up to one fine limit, and
        /// returns the first clear point. The final offset is the lane-0 offset from the axis,
        /// clamped to ±limit and to within one limit of the current vertical. Four evenly spaced
        /// quarters are then tried from the current vertical to that offset. On failure, point and
        /// selectedVertical keep their starting values.
        /// </summary>
        static bool TryCompanionOriginFineReselection(Vector2 origin, Vector2 size, Rect bounds, int lane, float horizontal, float vertical, Func<Vector2, bool> clear, out Vector2 point, out float selectedVertical, out int queries)
        {
            point = CompanionLanePoint(origin, size, bounds, lane, horizontal, vertical);
            selectedVertical = vertical;
            queries = 0;
            // The axis is the lane point with the side offset applied but no vertical one; every
            // vertical offset here is measured from it.
            Vector2 axis = CompanionLanePoint(origin, size, bounds, lane, horizontal);
            Vector2 target = CompanionLanePoint(origin, size, bounds, 0);
            // Example: height 40 gives a limit of 24. With origin y 200 and lane 1, the axis is at
            // 248 and the target at 200, so -48 clamps to -24. From a vertical of 0 the tries are
            // y 242, 236, 230 and 224.
            float step = Mathf.Clamp(target.y - axis.y, -CompanionFineLimit(size), CompanionFineLimit(size));
            step = Mathf.Clamp(step, vertical - CompanionFineLimit(size), vertical + CompanionFineLimit(size));
            Vector2 last = point;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                Vector2 candidate = CompanionLanePoint(origin, size, bounds, lane,
                    horizontal, vertical + (step - vertical) * (attempt + 1) / 4f);
                // Bounds clamping can make consecutive candidates identical. Repeats are skipped
                // and are not counted in queries, so queries counts only distinct positions handed
                // to clear.
                if (candidate.Equals(last)) continue;
                last = candidate;
                queries++;
                // The offset is re-checked after clamping, because the bounds may have moved the
                // candidate more than one fine limit from the axis.
                if (Mathf.Abs(candidate.y - axis.y) <= CompanionFineLimit(size) && clear(candidate))
                {
                    point = candidate;
                    // Stores the offset actually reached after clamping, not the one requested, so
                    // history built from it passes the fine-history limit check.
                    selectedVertical = candidate.y - axis.y;
                    return true;
                }
            }
            return false;
        }
        bool CompanionFreshFineEnabled => CompanionFinePlacementEnabled && !companionFreshFineOff;
        /// <summary>
        /// Moves from the baseline toward the preferred height by a quarter of the gap per attempt,
        /// capped at the fine limit, and clamped 8 px inside the bounds. Example: baseline 100,
        /// preferred 150, height 40: attempt 0 gives 106 and attempt 3 gives 124. When preferred
        /// equals baseline the distance term is 0, so the point does not move.
        /// </summary>
        static Vector2 CompanionFreshFinePoint(Vector2 baseline, Vector2 preferred, Vector2 size, Rect bounds, int attempt) =>
            new Vector2(baseline.x, Mathf.Clamp(baseline.y + Mathf.Sign(preferred.y - baseline.y) * Mathf.Min(CompanionFineLimit(size), Mathf.Abs(preferred.y - baseline.y)) * (attempt + 1) / 4f,
                bounds.yMin + size.y * 0.5f + 8f, bounds.yMax - size.y * 0.5f - 8f));
        /// <summary>
        /// History is usable only if its vertical offset and height are finite, the height is
        /// positive, and the offset lies within the fine limit for that stored size.
        /// </summary>
        static bool CompanionFineHistoryValid(CompanionLaneHistory previous) => float.IsFinite(previous.Vertical) && float.IsFinite(previous.Size.y) && previous.Size.y > 0f && Mathf.Abs(previous.Vertical) <= CompanionFineLimit(previous.Size);
        /// <summary>
        /// Moves in fixed steps of one eighth of a lane step per attempt, not bounded by the
        /// distance to the preferred point. Attempt 3 reaches the fine limit, and later attempts go
        /// further. Because Mathf.Sign(0) is 1, an equal height moves toward larger y.
        /// </summary>
        static Vector2 CompanionFinePoint(Vector2 selected, Vector2 preferred, Vector2 size, Rect bounds, int attempt) =>
            new Vector2(selected.x, Mathf.Clamp(selected.y + Mathf.Sign(preferred.y - selected.y) * (size.y + 8f) * (attempt + 1) / 8f,
                bounds.yMin + size.y * 0.5f + 8f, bounds.yMax - size.y * 0.5f - 8f));
        /// <summary>
        /// Side offset limit: a quarter of the label width, capped at 64. Width 200 gives 50; width
        /// 400 gives 64.
        /// </summary>
        static float CompanionSideLimit(Vector2 size) => Mathf.Min(64f, size.x * 0.25f);
        static bool CompanionSideHistoryValid(CompanionLaneHistory previous) => float.IsFinite(previous.Horizontal) && float.IsFinite(previous.Size.x) && previous.Size.x > 0f && Mathf.Abs(previous.Horizontal) <= CompanionSideLimit(previous.Size);
        /// <summary>
        /// The attempts alternate in sign: 0 and 1 use half the limit (+, -), 2 and above use the
        /// full limit. Width 200 gives +25, -25, +50, -50.
        /// </summary>
        static float CompanionSideCandidate(Vector2 size, int attempt) => CompanionSideLimit(size) * (attempt < 2 ? .5f : 1f) * (attempt % 2 == 0 ? 1f : -1f);
        static Vector2 CompanionCornerPoint(Vector2 origin, Vector2 preferred, Vector2 clearBaseline, Vector2 size, Rect bounds, int lane, int attempt, out float horizontal, out float vertical)
        {
            horizontal = CompanionSideCandidate(size, attempt); Vector2 axis = CompanionLanePoint(origin, size, bounds, lane, horizontal);
            // Puts the label one fine limit from the preferred height, on the side toward the
            // clear baseline, then clamps it 8 px inside the bounds. The returned vertical is
            // measured from the side-shifted axis, so it can exceed the fine limit.
            float y = Mathf.Clamp(preferred.y + Mathf.Sign(clearBaseline.y - preferred.y) * CompanionFineLimit(size), bounds.yMin + size.y * .5f + 8f, bounds.yMax - size.y * .5f - 8f);
            vertical = y - axis.y; return new Vector2(axis.x, y);
        }
        /// <summary>
        /// Continuity means the same non-null actor on the very next frame, with every layout input
        /// equal: room, camera, screen, bounds, safe area, pixel rect, scale, language, copy, size
        /// and font size. It also needs a lane in ±8, valid side and fine offsets, and an origin
        /// that has moved no more than 16 px.
        /// </summary>
        static bool CompanionLaneCanFollow(CompanionLaneHistory previous, CompanionLaneHistory current) => previous.Actor != null && previous.Actor == current.Actor && previous.Frame == current.Frame - 1 && previous.Room == current.Room && previous.Camera == current.Camera && previous.Screen == current.Screen && previous.Bounds == current.Bounds && previous.Safe == current.Safe && previous.PixelRect == current.PixelRect && previous.Scale == current.Scale && previous.Language == current.Language && previous.Copy == current.Copy && previous.Size == current.Size && previous.FontSize == current.FontSize && previous.Lane >= -8 && previous.Lane <= 8 && CompanionSideHistoryValid(previous) && CompanionFineHistoryValid(previous) && Vector2.Distance(previous.Origin, current.Origin) <= 16f;
        static bool CompanionLaneCanHandoff(CompanionLaneHistory previous, CompanionLaneHistory current)
        {
            // A handoff starts only from a plain lane placement: no side or fine offset, a lane of
            // ±1 to ±3, and a finite positive scale and height.
            if (previous.Vertical != 0f || previous.Horizontal != 0f || previous.Lane == 0 || previous.Lane < -3 || previous.Lane > 3 || !float.IsFinite(current.Scale) || current.Scale <= 0f || !float.IsFinite(current.Size.y) || current.Size.y <= 0f) return false;
            float gap = Vector2.Distance(previous.Origin, current.Origin);
            // Covers origin jumps just beyond the 16 px follow limit. The gap must be above 16 and
            // at most min(24, half the height). Height 40 allows (16, 20]; height 60 allows (16,
            // 24].
            if (!float.IsFinite(gap) || gap <= 16f || gap > Mathf.Min(24f, current.Size.y * 0.5f)) return false;
            // Copies the current origin into the history, so the follow check tests every other
            // condition without failing on the gap.
            CompanionLaneHistory continuation = previous; continuation.Origin = current.Origin;
            return CompanionLaneCanFollow(continuation, current);
        }
        static bool CompanionLaneCanSideHandoff(CompanionLaneHistory previous, CompanionLaneHistory current)
        {
            if (previous.Horizontal == 0f || !CompanionSideHistoryValid(previous)) return false;
            // The side offset is cleared before the plain handoff check. That check also needs a
            // zero vertical, so a placement with both offsets cannot hand off this way.
            CompanionLaneHistory primary = previous; primary.Horizontal = 0f; return CompanionLaneCanHandoff(primary, current);
        }
        static bool CompanionLaneCanFineHandoff(CompanionLaneHistory previous, CompanionLaneHistory current)
        {
            if (previous.Vertical == 0f || !CompanionFineHistoryValid(previous) || !CompanionSideHistoryValid(previous)) return false;
            // Clears both offsets, so a history with a valid fine offset, and any valid side
            // offset, is judged like a plain lane placement.
            CompanionLaneHistory primary = previous; primary.Horizontal = primary.Vertical = 0f; return CompanionLaneCanHandoff(primary, current);
        }
        static Rect CompanionStatusSearchBounds(Rect bounds, bool desktopStatus) =>
            desktopStatus ? Rect.MinMaxRect(bounds.xMin + 1f, bounds.yMin + 1f, bounds.xMax - 1f, bounds.yMax - 1f) : bounds;
        static Vector2 CompanionLanePoint(Vector2 origin, Vector2 size, Rect bounds, int lane, float horizontal = 0f, float vertical = 0f)
        {
            // The horizontal offset is applied before clamping, so a label near an edge cannot be
            // pushed past the 8 px inner margin.
            float x = Mathf.Clamp(origin.x + horizontal, bounds.xMin + size.x * 0.5f + 8f, bounds.xMax - size.x * 0.5f - 8f);
            // The lane step is label height plus 8. Example: bounds y 0–300 and height 40 give a
            // range of [28, 272]; origin 250 with lane 1 is 298, which clamps to 272.
            float y = Mathf.Clamp(origin.y + lane * (size.y + 8f), bounds.yMin + size.y * 0.5f + 8f, bounds.yMax - size.y * 0.5f - 8f);
            // The vertical offset is added after the lane clamp and then clamped again. In the
            // example above, a vertical of -10 gives 262, whereas applied before the clamp it
            // would have had no effect.
            return new Vector2(x, Mathf.Clamp(y + vertical, bounds.yMin + size.y * 0.5f + 8f, bounds.yMax - size.y * 0.5f - 8f));
        }
    }
}
