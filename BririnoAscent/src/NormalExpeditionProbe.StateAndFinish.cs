/*
 * Closes an automated expedition run and records its outcome. Finish is the single exit path: it
 * runs once, and each enabled trace adds a summary line to the Unity log. Some traces also fold
 * their own pass check into the overall verdict. It then clears synthetic input, stops metrics,
 * restores controls and quits with an exit code that reflects the verdict. OnDisable repeats the
 * cleanup without quitting, so input, metrics and controls are released however the component goes
 * away. The fields hold per-run capture state, and the two priority tables rank the same blessings
 * in opposite orders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class NormalExpeditionProbe : MonoBehaviour
    {
        /// <summary>
        /// Keyed by a pair of ints, so recording the same pair twice keeps one entry and each pair
        /// is counted once.
        /// </summary>
        private readonly HashSet<(int F, int R)> runeDashWarnings = new();
        private readonly HashSet<(int F, int R)> runeDashSubmissions = new();
        /// <summary>
        /// Starts at -1, below any frame count Unity reports, so it can match no real frame until a
        /// capture is recorded.
        /// </summary>
        private int runeDashCaptureSubmissionFrame = -1;
        /// <summary>
        /// A negative value means no yield window is open; any real game time is already past it.
        /// </summary>
        private float runeDashYieldUntil = -1f;
        /// <summary>
        /// Six flags, one per slot index. The other six-slot arrays below share this sizing, so an
        /// index outside 0 to 5 throws.
        /// </summary>
        private readonly bool[] companionAudioCaptured = new bool[6];
        /// <summary>
        /// The capacity of three is only an initial allocation; the list still grows if more
        /// placements are added.
        /// </summary>
        private readonly List<AscentWorldUi.DevelopmentCompanionPlacement> companionPlacementSamples = new(3);
        /// <summary>
        /// Holds one previous placement frame per int key, so consecutive samples under the same
        /// key can be compared as a step.
        /// </summary>
        private readonly Dictionary<int, CompanionPlacementFrame> companionPlacementPrevious = new();
        private string companionRetainedMaxDetails = string.Empty;
        private string companionPlacementMaxDetails = string.Empty;
        private readonly HashSet<CompanionHiddenKind> companionHiddenCaptured = new();
        private string companionDecisionMaxDetails = string.Empty;
        /// <summary>
        /// Maps a reason string to a count. Finish prints these pairs in the dictionary's own
        /// enumeration order without sorting.
        /// </summary>
        private readonly Dictionary<string, int> companionDecisionLargeReasons = new();
        private readonly HashSet<string> companionOriginReleasedCaptured = new();
        /// <summary>
        /// Finish sorts these state counts ordinally before printing, so the summary text does not
        /// depend on insertion order.
        /// </summary>
        private readonly Dictionary<string, int> companionLeaderStates = new();
        private readonly Dictionary<string, int> companionLeaderLargeStates = new();
        private readonly HashSet<string> companionLeaderReservedLargeCaptured = new();
        private readonly bool[] companionLeaderCaptured = new bool[6];
        private readonly bool[] normalWarningCaptured = new bool[6];
        private readonly bool[] locatorLocaleCaptured = new bool[6];
        /// <summary>
        /// Starts at positive infinity so the first real sample always becomes the minimum. Finish
        /// prints 0 instead while no text frames were counted.
        /// </summary>
        private float targetTextMinPixels = float.PositiveInfinity;
        private float targetTextMinWidth = float.PositiveInfinity;
        /// <summary>
        /// Two-dimensional flags: six slots by two variants. Both indices are bounds-checked
        /// separately.
        /// </summary>
        private readonly bool[,] targetTextCaptured = new bool[6, 2];
        /// <summary>
        /// Six slots by three variants, the same layout pattern as the target text flags but with a
        /// third column.
        /// </summary>
        private readonly bool[,] targetAssociationCaptured = new bool[6, 3];
        private readonly bool[] targetDamageCollisionCaptured = new bool[6];
        private readonly bool[] targetDamageReferenceCaptured = new bool[6];
        private readonly bool[] damageLaneCollisionCaptured = new bool[6];
        private readonly bool[] damageLaneReferenceCaptured = new bool[6];
        private readonly bool[] damageLaneVisibleCaptured = new bool[6];
        private readonly bool[] detailedTargetCollisionCaptured = new bool[6];
        private readonly bool[] detailedTargetReferenceCaptured = new bool[6];
        /// <summary>
        /// Array of six value-or-reference slots. Its elements start as the type's default until
        /// assigned.
        /// </summary>
        private readonly ArrivalCohort[] arrivalCohorts = new ArrivalCohort[6];
        private readonly bool[] overheadCollisionCaptured = new bool[6];
        private readonly bool[] overheadReferenceCaptured = new bool[6];
        /// <summary>
        /// Three entries, each starting at -1.
        /// </summary>
        private readonly int[] traceDowned = { -1, -1, -1 };
        /// <summary>
        /// Six trace frame slots that start at the type's default value.
        /// </summary>
        private readonly FrameTrace[] traceFrames = new FrameTrace[6];
        private int traceSurvivalSequence = -1;
        /// <summary>
        /// Computed once when the type is first used, and shared by every instance. It is true only
        /// when ManualPlayReview holds and all four HasRuneDashFlag checks succeed. The &amp;&amp;
        /// chain stops at the first false term.
        /// </summary>
        private static readonly bool runeDashConfigured = DevelopmentStorageScope.ManualPlayReview
            && HasRuneDashFlag("-ascentNormalExpeditionProbe")
            && HasRuneDashFlag("-ascentPacingReplay")
            && HasRuneDashFlag("-ascentNaturalRuneOriginTrace")
            && HasRuneDashFlag("-ascentNaturalRuneDashReview");
        /// <summary>
        /// Checked independently of the four flags above, so it can be true even when the main rune
        /// dash configuration is false.
        /// </summary>
        private static readonly bool runeDashYieldAttackConfigured = HasRuneDashFlag("-ascentNaturalRuneDashYieldAttacks");
        /// <summary>
        /// Static rather than per instance, so this value and the two frame markers below persist
        /// across probe instances for the life of the loaded domain. -1 marks them as not yet set.
        /// </summary>
        private static float runeDashObservationEnd = -1f;
        private static int runeDashLastTravelFrame = -1;
        private static int runeGroundCaptureFrame = -1;

        /// <summary>
        /// Both priority tables list the same sixteen blessings in different orders. This one
        /// places the edge and rune entries first and the movement steps last.
        /// </summary>
        private static readonly BlessingId[] OffensePriority =
        {
            BlessingId.RiftEdge, BlessingId.TwinEdge, BlessingId.RuneFocus, BlessingId.MoonfallCrown, BlessingId.VoidScript,
            BlessingId.ResonantCore, BlessingId.ShieldBash, BlessingId.MoonVeil, BlessingId.PhaseWalk, BlessingId.ManaVeil,
            BlessingId.VitalWeave, BlessingId.IronMarch, BlessingId.Fortify, BlessingId.AegisCovenant, BlessingId.Windstep, BlessingId.RiftStep
        };
        /// <summary>
        /// The same sixteen blessings as OffensePriority, ranked roughly in reverse, with health
        /// and defense entries first and the offense entries last.
        /// </summary>
        private static readonly BlessingId[] SurvivalPriority =
        {
            BlessingId.VitalWeave, BlessingId.Fortify, BlessingId.IronMarch, BlessingId.AegisCovenant, BlessingId.ResonantCore,
            BlessingId.Windstep, BlessingId.RiftStep, BlessingId.ManaVeil, BlessingId.PhaseWalk, BlessingId.MoonVeil,
            BlessingId.ShieldBash, BlessingId.RuneFocus, BlessingId.TwinEdge, BlessingId.RiftEdge, BlessingId.MoonfallCrown, BlessingId.VoidScript
        };

        /// <summary>
        /// Writes the final verdict. Each enabled trace that carries a pass rule narrows passed
        /// with &amp;=, so a single failing trace makes the result false and nothing can raise it
        /// back to true. The other traces only report.
        /// </summary>
        private void Finish(bool passed, string reason)
        {
            // Guards against a second call; without it a later call would log duplicate summaries
            // and quit again with a possibly different reason.
            if (finished) return;
            finished = true;
            if (companionHiddenTrace)
            {
                // The five hidden-cause counters must sum exactly to the hidden total. For
                // example, merged 3 + overflow 2 + both 1 + unexplained 0 + stale 1 = 7 passes
                // only if companionHiddenTotal is 7.
                var partition = companionHiddenMerged + companionHiddenOverflow + companionHiddenBoth + companionHiddenUnexplained + companionHiddenStale;
                // Every placement sample must have been classified, and at least one must exist.
                // The classified hidden total must equal the raw hidden sample count, the
                // partition must be exhaustive, and no evidence errors may be recorded.
                var observed = companionHiddenObserved == companionPlacementSamplesCount
                    && companionHiddenObserved > 0
                    && companionHiddenTotal == companionPlacementHiddenSamples
                    && partition == companionHiddenTotal
                    && companionHiddenEvidenceErrors == 0;
                // Bitwise AND on bools evaluates both sides, so this only lowers passed and never
                // raises it.
                passed &= observed;
                Debug.Log($"[CompanionHiddenTrace] samples={companionHiddenObserved} rawHidden={companionPlacementHiddenSamples} hidden={companionHiddenTotal} merged={companionHiddenMerged} overflow={companionHiddenOverflow} mergedOverflow={companionHiddenBoth} unexplained={companionHiddenUnexplained} stale={companionHiddenStale} mergeVerified={companionHiddenMergeVerified} evidenceErrors={companionHiddenEvidenceErrors} observationPassed={observed} rawHiddenPreserved=True exhaustivePartition=True pixelsCertified=False wholeStabilityCertified=False performanceBenchmark=False capturesAndLogsAffectTiming=True");
            }
            if (companionAudioTrace)
            {
                // A run with no frame where audio and status were seen together counts as
                // unobserved and fails. A run with zero errors but no joint frames still fails.
                var observed = companionAudioJointFrames > 0;
                // Requires the joint observation plus zero overlap frames and zero readability
                // errors.
                var passedAudio = observed
                    && companionAudioOverlapFrames == 0
                    && companionAudioReadableErrors == 0;
                passed &= passedAudio;
                Debug.Log($"[CompanionPlacementTrace] complete eligibleFrames={companionPlacementFrames} eligibleSamples={companionPlacementSamplesCount} hiddenFrames={companionPlacementHiddenFrames} hiddenSamples={companionPlacementHiddenSamples} overflowFrames={companionPlacementOverflowFrames} overflowSamples={companionPlacementOverflowSamples} horizontalSamples={companionPlacementHorizontalSamples} comparablePairs={companionPlacementPairs} maxLabelStepPixels={companionPlacementMaxStep:F3} maxProjectionStepPixels={companionProjectionMaxStep:F3} maxOffsetStepPixels={companionOffsetMaxStep:F3} retainedFrames={companionRetainedFrames} retainedSamples={companionRetainedSamples} retainedNonzeroSamples={companionRetainedNonzeroSamples} retainedPairs={companionRetainedPairs} maxRetainedOffsetStepPixels={companionRetainedMaxOffsetStep:F3} maxContext={companionPlacementMaxDetails} hiddenCauseCertified=False stabilityCertified=False independentMaxima=True readOnly=True performanceBenchmark=False capturesAffectTiming=True");
                // The retained movement line is printed here, inside the audio block, so it
                // appears only when both the audio and decision traces are enabled.
                if (companionDecisionTrace) Debug.Log($"[CompanionRetainedMovementTrace] complete maxRetainedOffsetStepPixels={companionRetainedMaxOffsetStep:F3} maxContext={companionRetainedMaxDetails} independentOfWholeMaximum=True observationOnly=True wholeStabilityCertified=False capturesAffectTiming=True");
                Debug.Log($"[CompanionAudioTrace] complete frames={companionAudioFrames} statusSamples={companionAudioStatuses} jointFrames={companionAudioJointFrames} overlapFrames={companionAudioOverlapFrames} readabilityErrors={companionAudioReadableErrors} observed={observed} observationPassed={passedAudio} ordinaryStatusesOnly=True subtitleAndFullGuide=True rawFailuresPreserved=True readOnly=True normalRules=True syntheticInputs=True glyphPixels=False performanceBenchmark=False capturesAffectTiming=True");
            }
            if (companionDecisionTrace)
            {
                // All of the decision checks must hold together: at least one sample and one
                // comparable pair, and all six error counters at zero.
                var decisionPassed = companionDecisionSamples > 0 && companionDecisionPairs > 0
                    && companionDecisionFreshErrors == 0 && companionDecisionClassifierErrors == 0
                    && companionNearestErrors == 0 && companionOriginReleasedErrors == 0
                    && companionSideErrors == 0 && companionFineErrors == 0;
                passed &= decisionPassed;
                var causes = new List<string>();
                // Each entry is formatted as reason:count and later joined with semicolons, for
                // example "overlap:4;hidden:2". The order follows the dictionary enumeration.
                foreach (var item in companionDecisionLargeReasons) causes.Add($"{item.Key}:{item.Value}");
                Debug.Log($"[CompanionPlacementDecisionTrace] complete samples={companionDecisionSamples} freshErrors={companionDecisionFreshErrors} classifierErrors={companionDecisionClassifierErrors} comparablePairs={companionDecisionPairs} largePairs={companionDecisionLargePairs} maxLayoutOffsetStepPixels={companionDecisionMaxLayoutStep:F3} maxEndOfFrameProjectionDeltaPixels={companionDecisionMaxProjectionDelta:F3} maxEndOfFramePositionDeltaPixels={companionDecisionMaxPositionDelta:F3} largeReasons={string.Join(";", causes)} maxContext={companionDecisionMaxDetails} observationPassed={decisionPassed} layoutSnapshots=True firstFailingHistoryGuardOnly=True stabilityCertified=False readOnly=True performanceBenchmark=False capturesAndSearchAffectTiming=True");
                Debug.Log($"[CompanionNearestLaneTrace] samples={companionNearestSamples} closerSamples={companionNearestImprovedSamples} errors={companionNearestErrors} maxDistanceCanvasUnits={companionNearestMaxDistance:F3} maxLegacyDistanceCanvasUnits={companionNearestMaxLegacyDistance:F3} maxGainCanvasUnits={companionNearestMaxGain:F3} sameFrameCandidates=True independentMaxima=True counterfactualNotSeparateRun=True wholeStabilityCertified=False performanceBenchmark=False");
                Debug.Log($"[CompanionOriginReleasedTrace] complete checked={companionOriginReleasedSamples} clear={companionOriginReleasedClear} blocked={companionOriginReleasedBlocked} hidden={companionOriginReleasedHidden} errors={companionOriginReleasedErrors} comparableLargeClear={companionOriginReleasedLargeClear} comparableLargeBlocked={companionOriginReleasedLargeBlocked} maxTravelCanvasUnits={companionOriginReleasedMaxTravel:F3} maxLargeOffsetStepPixels={companionOriginReleasedMaxLargeStep:F3} observed={companionOriginReleasedSamples > 0} observationPassed={companionOriginReleasedErrors == 0 && companionOriginReleasedSamples > 0} originMovementGuardUnchanged=True horizontalHistoryGuardAdded=True counterfactualAtLayout=True priorContextMatched=True noLaneRetention=True firstFailingHistoryGuardOnly=True independentMaxima=True rawHiddenAndMaximaPreserved=True wholeStabilityCertified=False performanceBenchmark=False capturesAndSearchAffectTiming=True");
                // Hidden is not stored but derived as selected minus visible. For example, 10
                // selected with 7 visible reports hidden=3. The handoff lines below derive their
                // hidden counts the same way from samples.
                Debug.Log($"[CompanionSideEscapeTrace] checked={companionSideChecked} selected={companionSideSelected} visible={companionSideVisible} hidden={companionSideSelected - companionSideVisible} retainedSamples={companionSideRetained} errors={companionSideErrors} maxSameFrameGainCanvas={companionSideMaxGain:F3} fourCandidatesOnPreviousLane=True strictImprovementOverVertical=True sameFrameCounterfactual=True wholeStabilityCertified=False performanceBenchmark=False");
                Debug.Log($"[CompanionOriginHandoffTrace] samples={companionOriginHandoffSamples} visible={companionOriginHandoffVisible} hidden={companionOriginHandoffSamples - companionOriginHandoffVisible} errors={companionOriginHandoffErrors} originalHistoryBreakPreserved=True freshSelectionNotRetained=True currentClearanceRequired=True wholeStabilityCertified=False performanceBenchmark=False");
                Debug.Log($"[CompanionSideHandoffTrace] samples={companionSideHandoffSamples} visible={companionSideHandoffVisible} hidden={companionSideHandoffSamples - companionSideHandoffVisible} subsetOfOriginHandoff=True horizontalLimitPreserved=True originalHistoryBreakPreserved=True freshSelectionNotRetained=True wholeStabilityCertified=False performanceBenchmark=False");
                Debug.Log($"[CompanionFineHandoffTrace] samples={companionFineHandoffSamples} visible={companionFineHandoffVisible} hidden={companionFineHandoffSamples - companionFineHandoffVisible} subsetOfOriginHandoff=True mayOverlapSideHandoff=True verticalLimitPreserved=True originalHistoryBreakPreserved=True freshSelectionNotRetained=True wholeStabilityCertified=False performanceBenchmark=False");
                Debug.Log($"[CompanionFineCandidateTrace] checked={companionFineChecked} closer={companionFineCloser} applied={companionFineApplied} retainedSamples={companionFineRetained} selectedStatusVisible={companionFineVisible} selectedStatusHidden={companionFineCloser - companionFineVisible} errors={companionFineErrors} maxSameFrameGainCanvas={companionFineMaxGain:F3} sameFrameAtLayout=True appliedAndCounterfactualSeparated=True wholeStabilityCertified=False performanceBenchmark=False");
            }
            if (companionLeaderTrace)
            {
                // FindFirstObjectByType returns null when no AscentWorldUi exists. The
                // null-conditional call then skips the route report without affecting the verdict.
                var ui = FindFirstObjectByType<AscentWorldUi>();
                ui?.DevelopmentReportCompanionRoutes();
                // The leader check needs the leader, context and reservation error counters at
                // zero, and the next line adds the backdrop counter. No minimum sample count is
                // required here.
                passed &= companionLeaderErrors == 0 && companionLeaderContextErrors == 0
                    && companionLeaderReservationErrors == 0;
                passed &= companionBackdropErrors == 0;
                Debug.Log($"[CompanionBackdropGeometryWrites] frames={companionBackdropFrames} samples={companionBackdropSamples} requests={companionBackdropRequests} writes={companionBackdropWrites} skipped={companionBackdropRequests - companionBackdropWrites} errors={companionBackdropErrors} exactCurrentPropertyComparison=True cachedGeometry=False inactiveSlotsIncluded=True actualVisibilityAtEndOfFrame=True afterMerge=True additionalReservationReads=False setterCallsOnly=True canvasRebuildsMeasured=False activationPolicyChanged=False reservationsChanged=False performanceBenchmark=False wholeStabilityCertified=False");
                Debug.Log($"[CompanionStatusSizeResetTrace] frames={companionBackdropFrames} requests={companionStatusSizeResetRequests} avoided={companionStatusSizeResetsAvoided} originalResets={companionStatusSizeResetRequests - companionStatusSizeResetsAvoided} desktopOrdinaryOnly=True finalWidthBeforeHeight=True mobileRescueAndOptInsUnchanged=True noTextMetricsCache=True additionalReservationReads=False historyChanged=False setterCallsOnly=True canvasRebuildsMeasured=False liveLegacySizeReplay=False performanceBenchmark=False wholeStabilityCertified=False");
                Debug.Log($"[CompanionLeaderTrace] complete frames={companionLeaderFrames} samples={companionLeaderSamples} errors={companionLeaderErrors} maxLayoutAnchorDeltaPixels={companionLeaderMaxAnchorDelta:F3} observed={companionLeaderSamples > 0} layoutAnchorNotEndOfFrameProjection=True conservativeReservation=True wholeStabilityCertified=False performanceBenchmark=False outlineColorChecked=True roleColorChecked=True");
                Debug.Log($"[CompanionLeaderGeometryWrites] frames={companionLeaderGeometryFrames} requests={companionLeaderGeometryRequests} writes={companionLeaderGeometryWrites} skipped={companionLeaderGeometryRequests - companionLeaderGeometryWrites} exactCurrentPropertyComparison=True cachedGeometry=False setterCallsOnly=True canvasRebuildsMeasured=False reservedPathUnchanged=True performanceBenchmark=False");
                var states = new List<string>();
                foreach (var it in companionLeaderStates) states.Add($"{it.Key}:{it.Value}");
                // Sorting with StringComparer.Ordinal makes the output stable. Entries b:2 and a:5
                // always print as a:5;b:2, whatever order the dictionary holds them in.
                states.Sort(StringComparer.Ordinal);
                var large = new List<string>();
                foreach (var it in companionLeaderLargeStates) large.Add($"{it.Key}:{it.Value}");
                large.Sort(StringComparer.Ordinal);
                Debug.Log($"[CompanionLeaderContextTrace] samples={companionLeaderContextSamples} errors={companionLeaderContextErrors} states={string.Join(";", states)} largePairs={companionLeaderLargePairs} largeVisible={companionLeaderLargeVisible} largeStates={string.Join(";", large)} activationChanges={companionLeaderActivationChanges} forcedResets={companionLeaderForcedResets} sameFrameSnapshots=True actualVisibilityAtEndOfFrame=True clearanceAtLayout=True selector64PixelsNotPassThreshold=True performanceBenchmark=False wholeStabilityCertified=False");
                Debug.Log($"[CompanionLeaderReservationTrace] complete samples={companionLeaderContextSamples} errors={companionLeaderReservationErrors} reservedLargeCaptures={companionLeaderReservedLargeCaptured.Count} endpointFootprintIncludesLinePadding=True firstObstacleNotExhaustive=True geometryAtLayout=True sourceCacheIndexNotEnemyIdentity=True rawMaximaPreserved=True marginsUnchanged=True performanceBenchmark=False");
            }
            if (normalWarningTrace)
            {
                // Observation needs at least one frame and at least one label. Only the combined
                // normalWarningErrors counter decides the pass; the more specific counters are
                // just printed.
                var observed = normalWarningFrames > 0 && normalWarningLabels > 0;
                var passed_ = observed && normalWarningErrors == 0;
                passed &= passed_;
                Debug.Log($"[NormalWarningTrace] complete frames={normalWarningFrames} labels={normalWarningLabels} errors={normalWarningErrors} identityErrors={normalWarningIdentityErrors} readableErrors={normalWarningReadableErrors} cameraMismatches={normalWarningCameraMismatches} movingCameraFrames={normalWarningMovingCameraFrames} maxCameraStep={normalWarningMaxCameraStep:F5} maxCameraAngle={normalWarningMaxCameraAngle:F5} observed={observed} observationPassed={passed_} cameraAlignmentCertified=False rawFailuresPreserved=True readOnly=True normalRules=True syntheticInputs=True performanceBenchmark=False capturesAffectTiming=True");
            }
            // The damage lane, detailed target, target damage, association, text, locator and
            // overhead blocks only log. They do not change passed.
            if (damageLaneTrace)
            {
                Debug.Log($"[DamageLaneTrace] complete framesWithNumbers={damageLaneFrames} sameBandPairFrames={damageLanePairFrames} overlapFrames={damageLaneOverlapFrames} screenshots={damageLaneScreenshots} sameRecipientBandOnly=True rendererBounds=True readOnly=True syntheticInputs=True normalRules=True performanceBenchmark=False capturesAndSearchAffectTiming=True");
                Debug.Log($"[DamageLaneGeometry] complete rawWorldAabbFrames={damageLaneOverlapFrames} localFaceFrames={damageLaneFaceFrames} visibleLocalFaceFrames={damageLaneVisibleFrames} expandedOnlyFrames={damageLaneExpandedOnlyFrames} faceOffscreenOnlyFrames={damageLaneOffscreenOnlyFrames} rawPreserved=True glyphPixels=False readOnly=True performanceBenchmark=False");
            }
            // Each of these single-line traces prints only when its own flag is set, and none of
            // them contributes to the verdict.
            if (detailedTargetTrace) Debug.Log($"[DetailedTargetTrace] complete visibleFrames={detailedTargetFrames} barOverlapFrames={detailedTargetBarFrames} statusOverlapFrames={detailedTargetStatusFrames} screenshots={detailedTargetScreenshots} exactRects=True rescueExcluded=True damageNumbersExcluded=True readOnly=True performanceBenchmark=False normalRules=True syntheticInputs=True");
            if (targetDamageTrace) Debug.Log($"[TargetDamageTrace] complete visibleFrames={targetDamageVisibleFrames} jointFrames={targetDamageJointFrames} overlapFrames={targetDamageOverlapFrames} reservedFrames={targetDamageReservedFrames} fallbackFrames={targetDamageFallbackFrames} selectedRecipientOnly=True titleSlotVsLocalFace=True glyphPixels=False readOnly=True syntheticInputs=True normalRules=True performanceBenchmark=False capturesAffectTiming=True");
            if (targetAssociationTrace) Debug.Log($"[TargetAssociationTrace] complete frames={targetAssociationFrames} consecutivePairs={targetAssociationPairs} farFrames={targetAssociationFarFrames} offsetStepFrames={targetAssociationStepFrames} maxProjectionPx={targetAssociationMaxProjection:F2} maxPlacementPx={targetAssociationMaxPlacement:F2} maxOffsetStepPx={targetAssociationMaxStep:F2} farSelectorHeight=0.15 stepSelectorHeight=0.08 selectorsNotPassGates=True projectionIncludesBarAndHud=True sameRecipientConsecutiveOnly=True readOnly=True syntheticInputs=True normalRules=True performanceBenchmark=False capturesAffectTiming=True");
            if (targetTextTrace)
            {
                var ui = FindFirstObjectByType<AscentWorldUi>();
                // -1 in the log means no AscentWorldUi was found, which keeps it distinct from a
                // real count of zero.
                var backdropCorrections = ui?.DevelopmentTargetBackdropCorrections ?? -1;
                // The minimum is printed as 0 when no frames were counted. Otherwise the infinite
                // starting value would appear in the log.
                Debug.Log($"[TargetTextTrace] complete frames={targetTextFrames} minFontPixels={(targetTextFrames > 0 ? targetTextMinPixels : 0f):F2} maxFontPixels={targetTextMaxPixels:F2} maxLines={targetTextMaxLines} wrappedFrames={targetTextWrappedFrames} readabilityErrors={targetTextReadableErrors} hudOverlapFrames={targetTextHudOverlapFrames} clippedFrames={targetTextClipFrames} untranslatedFrames={targetTextUntranslatedFrames} singleLine12Preview={targetTextSingleLine12Preview} glyphPixelMinimum=False visibleOnly=True readOnly=True syntheticInputs=True normalRules=True performanceBenchmark=False capturesAffectTiming=True");
                Debug.Log($"[TargetTextWidthTrace] frames={targetTextFrames} minWidthPixels={(targetTextFrames > 0 ? targetTextMinWidth : 0f):F2} maxWidthPixels={targetTextMaxWidth:F2} incompleteRenderedFrames={targetTextIncompleteFrames} backdropCopyCorrections={backdropCorrections} visibleOnly=True glyphPixels=False readOnly=True capturesAffectTiming=True");
                // A second lookup is made for the write summary. When no AscentWorldUi exists,
                // that line is skipped and the remaining lines still print.
                var backdropWrites = FindFirstObjectByType<AscentWorldUi>();
                if (backdropWrites != null) Debug.Log($"[TargetBackdropWriteTrace] complete {backdropWrites.DevelopmentTargetBackdropWriteSummary()}");
                Debug.Log($"[AnchoredTargetCaptionTrace] frames={targetAnchoredFrames} appliedFrames={targetAnchoredAppliedFrames} wrappedAppliedFrames={targetAnchoredWrappedFrames} errors={targetAnchoredErrors} unchangedCopy=True boundedTwoLineAlternative=True wrappedMinimumPixels=14 bottomAnchor=True fallbackMinimumNotCertified=True readOnly=True actualPresentCertified=False");
            }
            if (locatorLocaleTrace) Debug.Log($"[LocatorLocaleTrace] complete frames={locatorLocaleFrames} labelSamples={locatorLocaleLabels} guardingSamples={locatorGuardLabels} untranslatedLabels={locatorUntranslatedLabels} incompleteLabels={locatorIncompleteLabels} wrongFontLabels={locatorWrongFontLabels} guardingExercised={locatorGuardLabels > 0} glyphPixels=False visibleBadgesOnly=True readOnly=True syntheticInputs=True normalRules=True performanceBenchmark=False capturesAffectTiming=True");
            // observationPassed here requires at least one started room, every started room
            // completed, and zero root scale failures. It appears only in the log line.
            if (enemyArrivalTrace) Debug.Log($"[EnemyArrivalTrace] complete startedRooms={arrivalStartedRooms} completedRooms={arrivalCompletedRooms} survivors={arrivalSurvivors} rootScaleFailures={arrivalScaleFailures} screenshots={arrivalScreenshots} observationPassed={arrivalStartedRooms > 0 && arrivalStartedRooms == arrivalCompletedRooms && arrivalScaleFailures == 0} firstCohortOnly=True actualLodSelectionCertified=False performanceBenchmark=False gameplayUnchanged=True");
            if (overheadBarTrace) Debug.Log($"[OverheadBarTrace] complete framesWithBars={overheadFrames} jointVisibleFrames={overheadJointFrames} overlapFrames={overheadOverlapFrames} maxOverlappingLabels={overheadMaxOverlaps} maxStatuses={overheadStatusMax} maxBadges={overheadBadgeMax} screenshots={overheadScreenshots} exactRects=True rescueExcluded=True readOnly=True performanceBenchmark=False normalRules=True syntheticInputs=True");
            // Cleanup happens after all summaries are logged and before quitting. The
            // null-conditional on Player allows a missing player, but game itself is dereferenced
            // directly.
            game.Player?.ClearTransientInput();
            NormalExpeditionMetrics.Stop();
            // A failed control restore fails the whole run, even when every trace passed.
            passed &= RestoreControls();
            // realMenuSelection is logged as the negation of pacingReplay, so a pacing replay
            // reports False.
            Debug.Log($"[NormalExpeditionProbe] passed={passed} reason={reason} path={directory} scriptedKills=False forcedObjectives=False invulnerability=False realMenuSelection={!pacingReplay} syntheticMovementAttackSkill=True");
            // The process exit code is 0 for a pass and 95 for any failure, so an external runner
            // can read the verdict without parsing the log.
            Application.Quit(passed ? 0 : 95);
        }

        /// <summary>
        /// Unity calls this when the component is disabled or destroyed. It repeats Finish's
        /// cleanup but neither logs a verdict nor quits, and it discards RestoreControls' result.
        /// </summary>
        private void OnDisable()
        {
            // Removing the handler stops CountRoomEntryRuntimeError from running after this
            // component is gone. Removing a handler that was never added has no effect.
            Application.logMessageReceived -= CountRoomEntryRuntimeError;
            // Both game and Player are null-checked here, so teardown works even when the game
            // reference was never set.
            game?.Player?.ClearTransientInput();
            NormalExpeditionMetrics.Stop();
            // The boolean result is ignored here because no verdict is produced on this path.
            RestoreControls();
        }
    }
}
