/*
 * Runs development-time checks on the HUD layout and reports whether companion status labels, the
 * audio subtitle, boss tracks and rescue panels are readable, inside their frames and clear of
 * each other. Results come back as booleans, counts and out parameters, and several methods also
 * write Debug.Log lines. Several checks accept only layout or trace records stamped with the
 * current Time.frameCount, so they must run after that frame's layout pass. Most methods only read
 * UI state. ObserveAudioSubtitleFit also stores a one-time capture frame, and
 * DevelopmentRescuePanelsReady asks each rescue label's font to add its characters to the font
 * texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi
    {
        /// <summary>
        /// Samples each companion status label and returns true only when no label overlaps the
        /// subtitle or combat guide and every sampled label passes the legibility checks. The out
        /// values carry the per-label counts and a diagnostic string. When there are no labels, it
        /// returns true with zero statuses.
        /// </summary>
        public bool DevelopmentCompanionAudioSample(
            out int statuses,
            out bool joint,
            out int overlaps,
            out bool readable,
            out string details)
        {
            // Every out parameter must be assigned before use; readable starts true because each
            // label's result is ANDed into it.
            statuses = 0;
            overlaps = 0;
            readable = true;
            details = string.Empty;
            // The subtitle rect is measured once; if it has no HUD rect, subtitle overlap is never
            // counted and joint stays false.
            bool subtitleReadable = TryHudRect(
                audioSubtitle.rectTransform, out Rect subtitle, 8f);
            foreach (var status in companionStatusLabels)
            {
                Text label = status.Value;
                // Labels without a HUD rect are skipped entirely: they are not counted and they
                // cannot make readable false.
                if (!TryHudRect(label.rectTransform, out Rect rect, 8f)) continue;
                statuses++;
                bool subtitleOverlap = subtitleReadable &&
                                       rect.Overlaps(subtitle);
                // The guide rect is measured again for each label; a guide with no HUD rect counts
                // as no overlap.
                bool controlOverlap = TryHudRect(
                    fullCombatGuideHud, out Rect controlRect, 8f) &&
                    rect.Overlaps(controlRect);
                if (subtitleOverlap || controlOverlap) overlaps++;
                // The explicit cast assumes every status label is a LocalizedUiText and throws
                // InvalidCastException otherwise.
                string copy = ((LocalizedUiText)label).RenderedText;
                int missingGlyphs = 0;
                // Counts non-whitespace, non-control characters that the label's font reports it
                // cannot draw.
                foreach (char character in copy)
                    if (!char.IsWhiteSpace(character) &&
                        !char.IsControl(character) &&
                        !label.font.HasCharacter(character))
                        missingGlyphs++;
                // Lays the copy out at the label's current size; complete needs Populate to
                // succeed and every character of the copy to end up visible.
                using var generator = new TextGenerator();
                bool complete = generator.Populate(copy,
                                    label.GetGenerationSettings(
                                        label.rectTransform.rect.size)) &&
                                generator.characterCountVisible == copy.Length;
                // Allows one unit of slack, so a preferred width of 120.6 still fits a 120-wide
                // rect, but 121.2 does not.
                bool fits = label.preferredWidth <=
                            label.rectTransform.rect.width + 1f &&
                            label.preferredHeight <=
                            label.rectTransform.rect.height + 1f;
                // Both corners of the HUD rect must lie inside safeRoot's rect.
                bool framed = safeRoot.rect.Contains(rect.min) &&
                              safeRoot.rect.Contains(rect.max);
                // Font pixels are fontSize times EncounterCanvasScale; 18 at 0.75 gives 13.5 and
                // fails, while 18 at 0.8 gives 14.4 and passes. Japanese needs the Japanese font
                // and any other language needs Emphasis. Hangul is allowed only when the current
                // language is Korean.
                bool legible = fits && framed && complete &&
                               missingGlyphs == 0 &&
                               label.fontSize * EncounterCanvasScale >= 13.9f &&
                               label.font == (GameLocalization.Current ==
                                              GameLanguage.Japanese
                                   ? AscentUiFonts.Japanese
                                   : AscentUiFonts.Emphasis) &&
                               (GameLocalization.Current == GameLanguage.Korean ||
                                !GameLocalization.HasHangul(copy));
                readable &= legible;
                // Each label appends one space-prefixed record, so details grows with the label
                // count.
                details += $" status={status.Key.GetInstanceID()} rect:{rect} subtitle:{subtitle} overlap:{subtitleOverlap} guideOverlap:{controlOverlap} fits:{fits} framed:{framed} glyphs:{missingGlyphs} complete:{complete} readable:{legible}";
            }
            // Subtitle readability joins the result only when at least one status label was
            // sampled and the subtitle had a HUD rect.
            joint = statuses > 0 && subtitleReadable;
            if (joint) readable &= DevelopmentAudioSubtitleReadable;
            // The fit trace runs only when audioSubtitleFitTrace is set, and it needs a measured
            // subtitle rect.
            if (audioSubtitleFitTrace && subtitleReadable)
                ObserveAudioSubtitleFit(subtitle);
            return overlaps == 0 && readable;
        }
        /// <summary>
        /// Logs one line comparing the subtitle's actual width with a baseline width. It counts
        /// status labels and leaders that clear the actual subtitle but would hit a subtitle of
        /// baseline width, and the first time any do, it records the frame.
        /// </summary>
        private void ObserveAudioSubtitleFit(Rect subtitle)
        {
            // The baseline is 900 when the canvas scale is below 0.75, otherwise 620.
            float baselineWidth = EncounterCanvasScale < 0.75f ? 900f : 620f;
            // centerX holds the subtitle's own rect width, not a coordinate.
            float centerX = ((RectTransform)audioSubtitle.transform).rect.width;
            // Resizes the subtitle rect to the baseline width around the same center. With a
            // subtitle width of 500 and a baseline of 620, xMin moves left by 60 and the width
            // becomes 620.
            Rect clearance = new Rect(subtitle.xMin - (baselineWidth - centerX) * .5f,
                subtitle.yMin, subtitle.width + baselineWidth - centerX,
                subtitle.height);
            // A block counts only when the element misses the real subtitle but overlaps the
            // baseline-width clearance, meaning the narrower subtitle is what freed that space.
            int statusBlankBlocks = 0, leaderBlankBlocks = 0;
            foreach (Text status in companionStatusLabels.Values)
                if (TryHudRect(((Graphic)status).rectTransform, out var rect, 8f) &&
                    !rect.Overlaps(subtitle) && rect.Overlaps(clearance))
                    statusBlankBlocks++;
            // Leaders count only when active in the hierarchy and wanted, and they are tested by
            // their clearance bounds.
            foreach (CompanionStatusLeader leader in companionStatusLeaders)
                if (leader.Root.gameObject.activeInHierarchy &&
                    leader.Wanted && !leader.ClearanceBounds.Overlaps(subtitle) &&
                    leader.ClearanceBounds.Overlaps(clearance))
                    leaderBlankBlocks++;
            // Falls back to the raw text when the subtitle is not a LocalizedUiText.
            string rendered = (audioSubtitle as LocalizedUiText)?.RenderedText ??
                              audioSubtitle.text;
            LocalizedUiText localized = audioSubtitle as LocalizedUiText;
            // Requires a LocalizedUiText whose recorded mesh canonical and rendered strings match
            // the current text and rendered copy, with every rendered character visible.
            bool sameFrameMeshCopy = localized != null &&
                localized.DevelopmentMeshCanonical == audioSubtitle.text &&
                localized.DevelopmentMeshRendered == rendered &&
                audioSubtitle.cachedTextGenerator.characterCountVisible ==
                    rendered.Length;
            int missingGlyphs = 0;
            foreach (char character in rendered)
                if (!char.IsWhiteSpace(character) && !char.IsControl(character) &&
                    !audioSubtitle.font.HasCharacter(character))
                    missingGlyphs++;
            // The rendered copy must equal the UI translation of the current text.
            bool resolvedCopy = rendered ==
                GameLocalization.TranslateUi(audioSubtitle.text);
            // The fit is treated as off on mobile platforms or when audioSubtitleFitOff is set.
            float expectedWidth = AudioSubtitleFitWidth(
                Application.isMobilePlatform || audioSubtitleFitOff,
                audioSubtitle.preferredWidth, baselineWidth);
            bool solverApplied = DevelopmentAudioSubtitleReadable;
            // Compares widths with exact float equality, so the actual width must match the
            // computed expected width exactly.
            bool passed = centerX == expectedWidth && solverApplied &&
                sameFrameMeshCopy && resolvedCopy && missingGlyphs == 0;
            Debug.Log($"[AudioSubtitleFitFrame] frame={Time.frameCount} baselineWidth={baselineWidth:R} actualWidth={centerX:R} preferredWidth={audioSubtitle.preferredWidth:R} height={((RectTransform)audioSubtitle.transform).rect.height:R} preferredHeight={audioSubtitle.preferredHeight:R} scale={EncounterCanvasScale:R} fontPixels={audioSubtitle.fontSize * EncounterCanvasScale:R} statusBlankBlocks={statusBlankBlocks} leaderBlankBlocks={leaderBlankBlocks} outerReserve=8 innerReserve=16 applied={!audioSubtitleFitOff} fits={solverApplied} submitted={sameFrameMeshCopy} sameCopy={resolvedCopy} missingGlyphs={missingGlyphs} passed={passed} sameFrameCenterOnly=True oldSolverReplay=False glyphPixels=False performanceBenchmark=False");
            // The flag makes the capture happen once; later frames with freed blocks leave the
            // recorded frame unchanged.
            if (!audioSubtitleFitBenefitCaptured &&
                (statusBlankBlocks > 0 || leaderBlankBlocks > 0))
            {
                audioSubtitleFitBenefitCaptured = true;
                DevelopmentAudioSubtitleFitCaptureFrame = Time.frameCount;
            }
        }
        /// <summary>
        /// Fills samples with one placement record per companion status label. Each record joins
        /// the label's current geometry with its lane history, the decision trace and the paired
        /// leader trace, and a trace counts only when it is fresh for this frame and actor.
        /// </summary>
        public bool DevelopmentReadCompanionPlacements(
            List<DevelopmentCompanionPlacement> samples)
        {
            // The list is cleared first, so a false return always leaves it empty.
            samples.Clear();
            // Returns false unless companion layout ran in this same frame.
            if (companionStatusLayoutFrame != Time.frameCount) return false;
            // Falls back to any Camera in the scene when there is no main camera; with no camera
            // at all there is nothing to project against.
            Camera camera = Camera.main != null ? Camera.main
                : UnityEngine.Object.FindFirstObjectByType<Camera>();
            if (camera == null) return false;
            foreach (var status in companionStatusLabels)
            {
                Text label = status.Value;
                // A label counts as retained only when its lane history is from this frame and
                // marked reused.
                bool retained = companionLaneHistory.TryGetValue(label, out var history) &&
                                history.Frame == Time.frameCount &&
                                history.Reused;
                // The default value satisfies definite assignment, because TryGetValue is skipped
                // when decision tracing is off.
                CompanionPlacementDecision decision = default;
                // A decision is fresh only when tracing is on and the record is from this frame,
                // for this actor and for this camera.
                bool freshDecision = companionDecisionTrace &&
                                     companionPlacementDecisions.TryGetValue(label, out decision) &&
                                     decision.Frame == Time.frameCount &&
                                     decision.Actor == status.Key.GetInstanceID() &&
                                     decision.Camera == camera.GetInstanceID();
                // Leaders are paired with labels by index in companionLabels; a label missing from
                // that list gets no leader.
                int labelIndex = companionLabels.IndexOf(label);
                CompanionStatusLeader leader = labelIndex >= 0
                    ? companionStatusLeaders[labelIndex] : null;
                bool freshLeader = companionLeaderTrace && leader != null &&
                                   leader.Frame == Time.frameCount &&
                                   leader.Actor == status.Key.GetInstanceID();
                // Every decision- or leader-derived field falls back to a neutral value (false, 0,
                // -1, default, None or Matched) when its trace is stale, so old records never leak
                // into a sample. Position passes a null camera, which treats the label center's
                // world point as screen space. Projected is the actor position raised by 1.55
                // units and run through the camera. LeaderState is Unavailable without a fresh
                // leader, and Merged overrides the leader's own state when the fresh decision
                // merged.
                samples.Add(new DevelopmentCompanionPlacement
                {
                    Actor = status.Key.GetInstanceID(),
                    Slot = label.GetInstanceID(),
                    Camera = camera.GetInstanceID(),
                    Visible = label.gameObject.activeInHierarchy,
                    Copy = label.text,
                    Retained = retained,
                    RetainedLane = retained ? history.Lane : 0,
                    Position = RectTransformUtility.WorldToScreenPoint(
                        null, label.rectTransform.TransformPoint(
                            label.rectTransform.rect.center)),
                    Projected = camera.WorldToScreenPoint(status.Key.position +
                                                          Vector3.up * 1.55f),
                    Size = label.rectTransform.rect.size,
                    DecisionFresh = freshDecision,
                    DecisionRetained = freshDecision && decision.Retained,
                    DecisionMerged = freshDecision && decision.Merged,
                    DecisionOverflow = freshDecision && decision.Overflow,
                    PreferredChecked = freshDecision && decision.PreferredChecked,
                    ClassifierMatched = freshDecision && decision.ClassifierMatched,
                    DecisionColumn = freshDecision ? decision.Column : -1,
                    DecisionNearest = freshDecision && decision.Nearest,
                    NearestDistance = freshDecision ? decision.NearestDistance : 0f,
                    LegacyDistance = freshDecision ? decision.LegacyDistance : 0f,
                    LayoutHorizontal = freshDecision ? decision.Horizontal : 0f,
                    PreviousHorizontal = freshDecision ? decision.PreviousHorizontal : 0f,
                    LayoutNominalPosition = freshDecision ? decision.NominalPosition : default,
                    LayoutLanePosition = freshDecision ? decision.LanePosition : default,
                    VerticalDistance = freshDecision ? decision.VerticalDistance : 0f,
                    VerticalPosition = freshDecision ? decision.VerticalPosition : default,
                    SideChecked = freshDecision && decision.SideChecked,
                    SideSelected = freshDecision && decision.SideSelected,
                    SideBlocks = freshDecision
                        ? (CompanionCandidateBlocks)decision.SideBlocks
                        : CompanionCandidateBlocks.None,
                    FineChecked = freshDecision && decision.FineChecked,
                    FineCloser = freshDecision && decision.FineCloser,
                    FineApplied = freshDecision && decision.FineApplied,
                    LayoutVertical = freshDecision ? decision.Vertical : 0f,
                    PreviousVertical = freshDecision ? decision.PreviousVertical : 0f,
                    FineDistance = freshDecision ? decision.FineDistance : 0f,
                    FineBaselineDistance = freshDecision ? decision.FineBaselineDistance : 0f,
                    FinePosition = freshDecision ? decision.FinePosition : default,
                    FineBlocks = freshDecision
                        ? (CompanionCandidateBlocks)decision.FineBlocks
                        : CompanionCandidateBlocks.None,
                    DecisionLane = freshDecision ? decision.Lane : 0,
                    PreviousFrame = freshDecision ? decision.PreviousFrame : -1,
                    PreviousLane = freshDecision ? decision.PreviousLane : 0,
                    HistoryBreak = freshDecision
                        ? (CompanionHistoryBreak)decision.HistoryBreak
                        : CompanionHistoryBreak.Matched,
                    OriginBlocks = freshDecision
                        ? (CompanionCandidateBlocks)decision.OriginBlocks
                        : CompanionCandidateBlocks.None,
                    PreferredBlocks = freshDecision
                        ? (CompanionCandidateBlocks)decision.PreferredBlocks
                        : CompanionCandidateBlocks.None,
                    OriginReleasedLaneChecked = freshDecision &&
                        decision.OriginReleasedLaneChecked,
                    OriginReleasedLaneClear = freshDecision &&
                        decision.OriginReleasedLaneClear,
                    OriginHandoff = freshDecision && decision.OriginHandoff,
                    OriginFineSelected = freshDecision && decision.OriginFineSelected,
                    OriginFineFollow = freshDecision && decision.OriginFineFollow,
                    OriginTravel = freshDecision ? decision.OriginTravel : 0f,
                    OriginReleasedLanePosition = freshDecision
                        ? decision.OriginReleasedLanePosition : default,
                    OriginReleasedLaneBlocks = freshDecision
                        ? (CompanionCandidateBlocks)decision.OriginReleasedLaneBlocks
                        : CompanionCandidateBlocks.None,
                    LayoutProjected = freshDecision ? decision.Projected : default,
                    LayoutPosition = freshDecision ? decision.Position : default,
                    LayoutSize = freshDecision ? decision.Size : default,
                    LayoutBounds = freshDecision ? decision.Bounds : default,
                    LayoutSafe = freshDecision ? decision.Safe : default,
                    LayoutPixelRect = freshDecision ? decision.PixelRect : default,
                    LayoutScale = freshDecision ? decision.Scale : 0f,
                    // A stale pooled leader cannot corroborate this label's
                    // corrected geometry.
                    LeaderFresh = freshLeader,
                    LeaderVisible = freshLeader &&
                        leader.Root.gameObject.activeInHierarchy,
                    LeaderClearanceChecked = freshLeader && leader.ClearanceChecked,
                    LeaderClassifierMatched = freshLeader && leader.ClassifierMatched,
                    LeaderState = !freshLeader ? CompanionLeaderState.Unavailable :
                        (freshDecision && decision.Merged)
                        ? CompanionLeaderState.Merged : leader.State,
                    LeaderBlocks = freshLeader
                        ? leader.Blocks : CompanionLeaderBlocks.None,
                    LeaderOrigin = freshLeader ? leader.Origin : default,
                    LeaderEnd = freshLeader ? leader.End : default,
                    LeaderBounds = freshLeader ? leader.ClearanceBounds : default,
                    LeaderTargetReservation = freshLeader
                        ? leader.TargetReservation
                        : default,
                    LeaderHealthBarReservation = freshLeader
                        ? leader.HealthBarReservation
                        : default
                });
            }
            // Returns true even when there are no labels, leaving an empty list.
            return true;
        }
        /// <summary>
        /// Looks up the status entry whose actor and label instance IDs both match, and reports the
        /// visibility and routing state of its leader.
        /// </summary>
        public bool DevelopmentReadCompanionOriginPairContext(int actor, int slot,
            out DevelopmentCompanionOriginPairContext context)
        {
            context = default;
            // Needs leader tracing on and a layout pass from this frame.
            if (!companionLeaderTrace ||
                companionStatusLayoutFrame != Time.frameCount) return false;
            foreach (var status in companionStatusLabels)
            {
                // Skips destroyed actor keys before reading their IDs.
                if (status.Key == null || status.Key.GetInstanceID() != actor ||
                    status.Value.GetInstanceID() != slot) continue;
                int index = companionLabels.IndexOf(status.Value);
                // Any failure after a match returns false at once instead of searching on.
                if (index < 0) return false;
                CompanionStatusLeader leader = companionStatusLeaders[index];
                // A pooled leader last written for another frame or another actor is rejected.
                if (leader.Frame != Time.frameCount || leader.Actor != actor)
                    return false;
                context.StatusVisible = status.Value.gameObject.activeInHierarchy;
                context.StraightVisible = leader.Root.gameObject.activeInHierarchy;
                // Counts only the route segments that are active in the hierarchy.
                if (leader.RouteSegments != null)
                    foreach (CompanionStatusLeader segment in leader.RouteSegments)
                        if (segment.Root.gameObject.activeInHierarchy)
                            context.RoutedVisibleSegments++;
                // Routed data is fresh only when both the snapshot frame and the visible frame are
                // the current frame.
                context.RoutedFresh =
                    leader.RouteSnapshotFrame == Time.frameCount &&
                    leader.RouteVisibleFrame == Time.frameCount;
                context.RoutedOwnerMatched = leader.RouteOwner == status.Key;
                context.RoutedEligible = leader.RouteEligible;
                // The rect itself is discarded; only whether TryHudRect succeeds is kept.
                context.TargetActive = TryHudRect(targetLabel?.rectTransform, out _, 8f);
                context.SubtitleActive = TryHudRect(audioSubtitle?.rectTransform, out _, 8f);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Each text is checked against its own canvas's scaleFactor. The announcement needs at
        /// least 15.9 pixels (20 at 0.8 gives 16) and the objective texts at least 13.9. The whole
        /// check is false while no boss attack warning is active.
        /// </summary>
        public bool DevelopmentEncounterGuidanceReadable => BossAttackWarningActive &&
            announcement.fontSize * ((Graphic)announcement).canvas.scaleFactor >= 15.9f &&
            objectiveTitle.fontSize * ((Graphic)objectiveTitle).canvas.scaleFactor >= 13.9f &&
            objectiveStatus.fontSize * ((Graphic)objectiveStatus).canvas.scaleFactor >= 13.9f;
        /// <summary>
        /// Checks both boss fills. The track around each fill, measured as the fill's parent, must
        /// sit inside bossPanel and must not overlap the boss action text. Both bounds are taken
        /// relative to bossPanel.
        /// </summary>
        public bool DevelopmentBossTracksFramed()
        {
            foreach (Image track in new[] { bossFill, bossWeakPointFill })
            {
                // The parent is measured instead of the fill, so a partly drained fill does not
                // shrink the tested area.
                var trackBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    bossPanel, track.transform.parent);
                var actionBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    bossPanel, ((Graphic)bossAction).rectTransform);
                // Bounds are converted to Rects through their min and size before the overlap
                // test.
                if (!bossPanel.rect.Contains(trackBounds.min) ||
                    !bossPanel.rect.Contains(trackBounds.max) ||
                    new Rect(trackBounds.min, trackBounds.size).Overlaps(
                        new Rect(actionBounds.min, actionBounds.size)))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Checks every active rescue panel and returns true only when all of them pass and exactly
        /// expected panels were found. With expected 2 and three active rescue panels, it fails
        /// even if each panel passes.
        /// </summary>
        public bool DevelopmentRescuePanelsReady(int expected)
        {
            int found = 0;
            bool ready = true;
            // companionLabelBackgrounds is indexed in parallel with companionLabels.
            for (int i = 0; i < companionLabels.Count; i++)
            {
                RectTransform panel = companionLabelBackgrounds[i];
                // A panel is checked only when it is active and its label is a rescue label.
                if (!panel.gameObject.activeInHierarchy ||
                    !rescueLabels.Contains(companionLabels[i])) continue;
                found++;
                Text text = companionLabels[i];
                Image background = panel.GetComponent<Image>();
                // Builds a rect of the panel's size centered on its anchored position for the
                // bounds and fixed-HUD tests.
                Rect rect = new Rect(panel.anchoredPosition - panel.rect.size * .5f,
                    panel.rect.size);
                bool expectedFonts = text.font == (GameLocalization.Current ==
                                                   GameLanguage.Japanese
                        ? AscentUiFonts.Japanese
                        : AscentUiFonts.Emphasis);
                // Neither the text nor the background may catch raycasts, and the background alpha
                // must be at least 0.9. The font-pixel minimum is skipped on mobile platforms.
                ready &= text.gameObject.activeInHierarchy &&
                         !text.raycastTarget && !background.raycastTarget &&
                         background.color.a >= 0.9f &&
                         overlayRoot.rect.Contains(rect.min) &&
                         overlayRoot.rect.Contains(rect.max) &&
                         (Application.isMobilePlatform ||
                          text.fontSize * EncounterCanvasScale >= 13.9f) &&
                         !CompanionLabelOverlapsFixedHud(rect) &&
                         text.preferredWidth <= text.rectTransform.rect.width + 1f &&
                         text.preferredHeight <= text.rectTransform.rect.height + 1f &&
                         expectedFonts;
                string renderedText = ((LocalizedUiText)text).RenderedText;
                // Hangul in the rendered text passes only under Korean.
                ready &= GameLocalization.Current == GameLanguage.Korean ||
                         !GameLocalization.HasHangul(renderedText);
                // Asks the font to add the rendered characters at this size and style to its
                // texture before the glyph check.
                text.font.RequestCharactersInTexture(
                    renderedText, text.fontSize, text.fontStyle);
                foreach (char character in renderedText)
                    if (!char.IsControl(character) && !char.IsWhiteSpace(character) &&
                        !text.font.HasCharacter(character)) ready = false;
                // Logs only during manual play review when the boundary flag is on the command
                // line. The logged validity is cumulative, so one failed panel marks every later
                // panel's line invalid too.
                if (DevelopmentStorageScope.ManualPlayReview &&
                    Array.IndexOf(Environment.GetCommandLineArgs(),
                         "-ascentRescuePercentBoundary") >= 0)
                    Debug.Log($"[RescuePercentPanel] frame={Time.frameCount} slot={text.GetInstanceID()} cumulativeValid={ready} " +
                              $"size={text.rectTransform.rect.size} " +
                              $"preferred={text.preferredWidth:R}x{text.preferredHeight:R} " +
                              $"inside={overlayRoot.rect.Contains(rect.min) && overlayRoot.rect.Contains(rect.max)} " +
                              $"fixedHudOverlap={CompanionLabelOverlapsFixedHud(rect)} " +
                              $"fontPixels={text.fontSize * EncounterCanvasScale:R} alpha={background.color.a:R} " +
                              $"canonical={text.text.Replace('\n', '|')} readOnly=True");
            }
            return ready && found == expected;
        }
        /// <summary>
        /// Returns false as soon as an active localized rescue label shows a different number of
        /// visible characters than its rendered text has. Inactive or non-localized labels are
        /// ignored, and an empty set returns true.
        /// </summary>
        public bool DevelopmentRescueTextMeshesReady()
        {
            foreach (Text label in rescueLabels)
            {
                if (label.gameObject.activeInHierarchy &&
                    label is LocalizedUiText localRescueText &&
                    localRescueText.cachedTextGenerator.characterCountVisible !=
                    localRescueText.RenderedText.Length)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Compares each recorded rescue label's copy, mesh and layout with the copy expected for
        /// its companion's state. It returns true only when the records are from this frame, every
        /// record passes, and at least one was sampled.
        /// </summary>
        public bool DevelopmentOnscreenRescueCopyReady(out int samples)
        {
            samples = 0;
            // Records left over from an earlier frame make the result false even if every label
            // matches.
            bool ready = developmentRescueActorsFrame == Time.frameCount;
            // Mobile shows the revive action's prompt; other platforms use the rescue prompt for
            // the active input scheme.
            string prompt = Application.isMobilePlatform
                ? AscentInputRouter.PromptLabel(RebindableAction.Revive,
                    PcGamepadSupport.ActiveScheme)
                : AscentInputRouter.RescuePromptLabel(PcGamepadSupport.ActiveScheme);
            foreach (var record in developmentRescueActors)
            {
                CoopCompanion companion = record.Value;
                // Records with a destroyed companion or a non-localized label fail and are not
                // counted as samples.
                if (companion == null || record.Key as LocalizedUiText == null) { ready = false; continue; }
                var localized = (LocalizedUiText)record.Key;
                // The companion must be downed and its label an active rescue label.
                if (!companion.IsDowned || !rescueLabels.Contains(localized) ||
                    !localized.gameObject.activeInHierarchy) { ready = false; continue; }
                // Reviving needs this companion as the player's revive target while the player is
                // reviving.
                bool reviving = game.Player.CurrentReviveTarget == companion && game.Player.IsReviving;
                // Expected copy is chosen by priority: recovery input lock first, then a downed
                // player, then active reviving, else the waiting prompt with progress.
                string expected = NetworkSessionLauncher.Active?.IsRecoveryInputLocked == true
                    ? "쓰러짐 · " + CombatHudText.RoleName(companion.Role.Id) +
                        "\n연결 복구 중 · 소생 대기"
                    : game.Player.IsDowned
                        ? "쓰러짐 · " + CombatHudText.RoleName(companion.Role.Id) +
                            "\n플레이어 구조 후 소생 대기"
                    : reviving
                        ? "소생 중 · " + CombatHudText.RoleName(companion.Role.Id) +
                            "\n" + RescueHudText.ProgressPercent(
                                companion.ReviveProgress) +
                            "% · " + prompt + " 계속 누르기"
                        : "쓰러짐 · " + CombatHudText.RoleName(companion.Role.Id) +
                            "\n" + prompt + " 길게 누르기 · 소생 " +
                            RescueHudText.ProgressPercent(companion.ReviveProgress) + "%";
                string canonical = localized.RenderedText;
                Mesh mesh = localized.canvasRenderer.GetMesh();
                // A null mesh or one with no vertices fails.
                bool meshFits = mesh != null && mesh.vertexCount > 0;
                Rect bounds = localized.rectTransform.rect;
                // Each vertex must lie within the label rect, with 0.5 units of slack on every
                // side.
                if (mesh != null)
                    foreach (var vertex in mesh.vertices)
                        meshFits &= vertex.x >= bounds.xMin - .5f &&
                            vertex.x <= bounds.xMax + .5f &&
                            vertex.y >= bounds.yMin - .5f &&
                            vertex.y <= bounds.yMax + .5f;
                // Until progress reaches 1, no form of the copy may show 100%.
                bool percentSafe = companion.ReviveProgress >= 1f ||
                    (!localized.text.Contains("100%") &&
                     !canonical.Contains("100%") &&
                     !localized.DevelopmentMeshRendered.Contains("100%"));
                // While the player is downed, neither hold-prompt phrase from the reviving and
                // waiting branches may appear.
                bool downedInputSafe = !game.Player.IsDowned ||
                    (!localized.text.Contains("길게 누르기") &&
                     !localized.text.Contains("계속 누르기"));
                // Text and recorded mesh copy must equal the expected string, the mesh's rendered
                // copy must equal the current rendered text, and every rendered character must be
                // visible.
                bool copyReady =
                    percentSafe && downedInputSafe &&
                    // Authored copy alone is never readiness; Mesh and layout
                    // must contain this same-frame Encounter observation.
                    localized.text == expected &&
                    localized.DevelopmentMeshCanonical == expected &&
                    localized.DevelopmentMeshRendered == canonical &&
                    meshFits &&
                    localized.cachedTextGenerator.characterCountVisible == canonical.Length;
                // Samples count records that reached the copy check, whether they passed or not.
                samples++; ready &= copyReady;
                Debug.Log($"[OnscreenRescueCopy] frame={Time.frameCount} actor={companion.GetInstanceID()} slot={localized.GetInstanceID()} language={GameLocalization.Code(GameLocalization.Current)} display={Screen.width}x{Screen.height} scheme={PcGamepadSupport.ActiveScheme} prompt={prompt} reviving={reviving} progress={companion.ReviveProgress:F3} chars={localized.cachedTextGenerator.characterCountVisible}/{canonical.Length} meshFits={meshFits} canonical={localized.text.Replace('\n', '|')} rendered={canonical.Replace('\n', '|')} percentSafe={percentSafe} downedInputSafe={downedInputSafe} passed={copyReady} readOnly=True physicalInput=False");
            }
            return ready && samples > 0;
        }
        /// <summary>
        /// Counts pairs of active rescue labels whose centered rects overlap. Each unordered pair
        /// counts once because j stays below i, so three labels that all overlap give 3.
        /// </summary>
        public int DevelopmentRescueLabelOverlaps()
        {
            int overlaps = 0;
            for (int i = 0; i < companionLabels.Count; i++)
            {
                Text text = companionLabels[i];
                if (!text.gameObject.activeInHierarchy ||
                    !rescueLabels.Contains(text)) continue;
                // Builds a rect of the label's size centered on its anchored position, as the
                // panel check does.
                Rect a = new Rect(text.rectTransform.anchoredPosition -
                    text.rectTransform.rect.size * .5f,
                    text.rectTransform.rect.size);
                for (int j = 0; j < i; j++)
                {
                    Text other = companionLabels[j];
                    if (!other.gameObject.activeInHierarchy ||
                        !rescueLabels.Contains(other)) continue;
                    Rect b = new Rect(other.rectTransform.anchoredPosition -
                        other.rectTransform.rect.size * .5f,
                        other.rectTransform.rect.size);
                    if (a.Overlaps(b)) overlaps++;
                }
            }
            return overlaps;
        }
    }
}
