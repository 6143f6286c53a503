/*
 * Begins a manual play review run and holds static self-checks for the companion placement rules.
 * Begin reads the command line, rejects flag combinations that cannot work together by calling
 * Finish with a reason code, starts the metrics, picks an output folder, and then starts Run along
 * with one observer coroutine for each trace flag that is on. Each Development*Checks method
 * builds one synthetic DevelopmentCompanionPlacement, changes a few fields per case, and compares
 * the matching predicate against the expected answer. It throws InvalidOperationException on the
 * first disagreement and otherwise returns the number of cases checked. Most of them also log that
 * count with invariant formatting.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent {
    public sealed partial class NormalExpeditionProbe : MonoBehaviour {
        public void Begin(AscentGame target) {
            // Outside manual play review the component removes itself and returns before any field
            // is set, so no coroutine or log handler is ever attached.
            if (!DevelopmentStorageScope.ManualPlayReview) {
                Destroy(this);
                return;
            }
            // Stored before any check runs, because NormalExpeditionMetrics.Start further down
            // reads this field.
            this.game = target;
            var arguments = Environment.GetCommandLineArgs();
            // Because of the short-circuit, ReadDisplay runs only after DisplayConfigurationChecks
            // passes. The display size it reads is used by the rune dash and room entry rules
            // below.
            if (!DisplayConfigurationChecks() || !ReadDisplay(arguments, out displayWidth, out displayHeight)) {
                Finish(false, "invalid-normal-display-configuration"); return;
            }
            // Array.IndexOf does an exact, case-sensitive comparison of whole strings, so a flag
            // is on only if it appears as a separate argument spelled exactly like this.
            pacingReplay = Array.IndexOf(arguments, "-ascentPacingReplay") >= 0;
            // Rune dash observation state is reset to -1 and 0 here, before the rune dash rules
            // are checked and before any observer coroutine can read it.
            runeDashObservationEnd = -1f;
            runeDashLastTravelFrame = -1;
            runeGroundCaptureFrame = -1;
            runeDashRevision = runeDashEnemy = runeDashEvent = 0;
            // && binds tighter than ||, so this fails in two cases. First, the review flag is
            // present without DevelopmentRuneDashRequested. Second, the late flag or a configured
            // yield attack is present without the review flag. For example, passing only
            // -ascentNaturalRuneDashLate fails.
            if ((HasRuneDashFlag("-ascentNaturalRuneDashReview") && !DevelopmentRuneDashRequested)
                || (HasRuneDashFlag("-ascentNaturalRuneDashLate") || runeDashYieldAttackConfigured)
                && !HasRuneDashFlag("-ascentNaturalRuneDashReview")) {
                Finish(false, "natural-rune-dash-requires-offline-traced-pacing-replay"); return;
            }
            // A requested rune dash needs a positive display width, a non-mobile platform, and a
            // real graphics device. GraphicsDeviceType.Null is what Unity reports when it runs
            // without a graphics device.
            if (DevelopmentRuneDashRequested
                && (displayWidth <= 0 || Application.isMobilePlatform
                || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)) {
                Finish(false, "natural-rune-dash-requires-rendered-desktop-display"); return;
            }
            roomEntryNoticeTrace = Array.IndexOf(arguments, "-ascentRoomEntryNoticeTrace") >= 0;
            decisionMenuReadability =
                Array.IndexOf(arguments, "-ascentDecisionMenuReadability") >= 0;
            // The room entry trace needs pacing replay and a display of exactly 960x540 or
            // 1920x1080. A 1280x720 display, or a run without -ascentPacingReplay, ends the run
            // here.
            if (roomEntryNoticeTrace
                && (!pacingReplay || ((displayWidth != 960 || displayHeight != 540)
                && (displayWidth != 1920 || displayHeight != 1080)))) {
                Finish(false, "room-entry-notice-requires-offline-exact-display-replay"); return;
            }
            // Menu readability only makes sense on top of the room entry trace, so asking for it
            // alone is a configuration error and not silently ignored.
            if (decisionMenuReadability && !roomEntryNoticeTrace) {
                Finish(false, "decision-menu-readability-requires-room-entry-trace"); return;
            }
            // From here on, every message Unity logs also reaches CountRoomEntryRuntimeError. The
            // handler is attached only after every room entry precondition above has passed.
            if (roomEntryNoticeTrace) Application.logMessageReceived += CountRoomEntryRuntimeError;
            // Each trace flag below is a simple presence test. None of them is checked against the
            // display or the replay mode.
            traceExecution = Array.IndexOf(arguments, "-ascentExpeditionTrace") >= 0;
            overheadBarTrace = Array.IndexOf(arguments, "-ascentOverheadBarTrace") >= 0;
            enemyArrivalTrace = Array.IndexOf(arguments, "-ascentEnemyArrivalTrace") >= 0;
            detailedTargetTrace = Array.IndexOf(arguments, "-ascentDetailedTargetTrace") >= 0;
            damageLaneTrace = Array.IndexOf(arguments, "-ascentDamageLaneTrace") >= 0;
            targetDamageTrace = Array.IndexOf(arguments, "-ascentTargetDamageTrace") >= 0;
            targetAssociationTrace =
                Array.IndexOf(arguments, "-ascentTargetAssociationTrace") >= 0;
            targetTextTrace = Array.IndexOf(arguments, "-ascentTargetTextTrace") >= 0;
            locatorLocaleTrace = Array.IndexOf(arguments, "-ascentLocatorLocaleTrace") >= 0;
            normalWarningTrace = Array.IndexOf(arguments, "-ascentNormalWarningTrace") >= 0;
            companionAudioTrace = Array.IndexOf(arguments, "-ascentCompanionAudioTrace") >= 0;
            // The companion flags form a chain. The decision trace needs the audio trace, and the
            // origin-pair, hidden and leader traces need the decision trace. A missing parent flag
            // silently leaves the child off. For example, -ascentCompanionLeaderTrace passed
            // without -ascentCompanionAudioTrace leaves companionLeaderTrace false.
            companionDecisionTrace = companionAudioTrace
                && Array.IndexOf(arguments, "-ascentCompanionPlacementDecisionTrace") >= 0;
            companionOriginPairCapture = companionDecisionTrace
                && Array.IndexOf(arguments, "-ascentCompanionOriginPairCapture") >= 0;
            companionHiddenTrace = companionDecisionTrace
                && Array.IndexOf(arguments, "-ascentCompanionHiddenTrace") >= 0;
            companionLeaderTrace = companionDecisionTrace
                && Array.IndexOf(arguments, "-ascentCompanionLeaderTrace") >= 0;
            // TraceChecks runs only when the execution trace was asked for, so a failure inside it
            // cannot end a run that does not trace.
            if (traceExecution && !TraceChecks()) {
                Finish(false, "invalid-frame-trace"); return;
            }
            // As with the display, the reads run only after their checks pass. The three groups
            // are checked in a fixed order, so the reason code names the first group that failed.
            if (!ConfigurationChecks() || !ReadConfiguration(
                arguments, out replayRole, out buildPolicy)) {
                Finish(false, "invalid-pacing-configuration"); return;
            }
            if (!ControlChecks() || !ReadControls(arguments, out combatSeed, out pacingFps)) {
                Finish(false, "invalid-pacing-controls"); return;
            }
            // Metrics start only after every validation has passed, so a rejected configuration
            // never begins a metrics session.
            NormalExpeditionMetrics.Start(game);
            // The folder name is the UTC time to the second, so two runs started within the same
            // second get the same path.
            directory = Path.Combine(DevelopmentStorageScope.PersistentPath,
                "NormalExpeditionProbe",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            // Run starts first and the optional observers follow. All of them are coroutines on
            // this component, so Unity stops them if the component is destroyed.
            StartCoroutine(Run());
            if (DevelopmentRuneDashRequested) {
                // The end-of-frame rune dash observer runs only when the rune dash was requested,
                // and that request already passed the rendered desktop display check above.
                StartCoroutine(ObserveNaturalRuneDashEndOfFrame());
            }
            if (roomEntryNoticeTrace) StartCoroutine(ObserveRoomEntryNotice());
            if (overheadBarTrace) StartCoroutine(ObserveOverheadBars());
            if (enemyArrivalTrace) StartCoroutine(ObserveEnemyArrival());
            if (detailedTargetTrace) StartCoroutine(ObserveDetailedTarget());
            if (damageLaneTrace) StartCoroutine(ObserveDamageLanes());
            if (targetDamageTrace) StartCoroutine(ObserveTargetDamage());
            if (targetAssociationTrace) StartCoroutine(ObserveTargetAssociation());
            if (targetTextTrace) StartCoroutine(ObserveTargetText());
            if (locatorLocaleTrace) StartCoroutine(ObserveLocatorLocale());
            if (normalWarningTrace) StartCoroutine(ObserveNaturalWarnings());
            if (companionAudioTrace) StartCoroutine(ObserveCompanionAudio());
        }

        public static int DevelopmentCompanionFineObservationChecks() {
            // The baseline must pass. The decision is fresh, the fine candidate was checked and is
            // closer (330 against a baseline of 360), the nearest distance equals the baseline,
            // and the layout is 180x52.
            AscentWorldUi.DevelopmentCompanionPlacement sample =
                new AscentWorldUi.DevelopmentCompanionPlacement {
                    DecisionFresh = true, FineChecked = true, FineCloser = true,
                    DecisionNearest = true,
                    HistoryBreak = AscentWorldUi.CompanionHistoryBreak.Matched,
                    FineDistance = 330f, FineBaselineDistance = 360f,
                    NearestDistance = 360f,
                    LayoutSize = new Vector2(180f, 52f)
                };
            int checks = 0;
            // Each case that matches its expected answer adds one to checks. The first mismatch
            // throws, so the returned count is the number of Require calls only when every case
            // agrees.
            void Require(AscentWorldUi.DevelopmentCompanionPlacement candidate, bool expected) {
                bool actual = FineObservationValid(candidate);
                if (actual != expected)
                    throw new InvalidOperationException(
                        "Companion fine observation no longer proves its model boundary");
                checks++;
            }
            Require(sample, true);
            var candidate = sample;
            // A fine candidate that a fixed HUD element blocks must be rejected even though every
            // other field matches the baseline.
            candidate.FineBlocks = AscentWorldUi.CompanionCandidateBlocks.FixedHud;
            Require(candidate, false);
            candidate = sample;
            // While FineCloser is set, a fine distance equal to the baseline (360 = 360) must
            // fail, so the check needs strictly closer.
            candidate.FineDistance = candidate.FineBaselineDistance;
            Require(candidate, false);
            // Non-finite values, a NaN distance or an infinite position, must each be rejected.
            candidate = sample; candidate.FineDistance = float.NaN; Require(candidate, false);
            candidate = sample; candidate.FinePosition.x = float.PositiveInfinity; Require(candidate, false);
            candidate = sample;
            // A nearest distance of 350, below the baseline of 360, must be rejected.
            candidate.NearestDistance = candidate.FineBaselineDistance - 10f;
            Require(candidate, false);
            // A retained decision, an Origin history break, or a stale decision must each fail,
            // one field at a time.
            candidate = sample; candidate.DecisionRetained = true; Require(candidate, false);
            candidate = sample;
            candidate.HistoryBreak = AscentWorldUi.CompanionHistoryBreak.Origin;
            Require(candidate, false);
            candidate = sample; candidate.DecisionFresh = false; Require(candidate, false);
            // When FineCloser is cleared, a fine distance equal to the baseline is expected to
            // pass, so the strict comparison applies only to a claimed closer candidate.
            candidate = sample; candidate.FineCloser = false; candidate.FineDistance = 360f;
            Require(candidate, true);
            // With no nearest decision and no fine check at all, the sample is expected to pass.
            candidate = sample; candidate.DecisionNearest = candidate.FineChecked =
                candidate.FineCloser = false; Require(candidate, true);
            // The following cases change candidate step by step and do not reset it. With
            // FineApplied set, a vertical offset of 30 and a nearest distance equal to the fine
            // distance of 330 must pass.
            candidate = sample; candidate.FineApplied = true; candidate.LayoutVertical = 30f;
            candidate.NearestDistance = sample.FineDistance; Require(candidate, true);
            // 30.001 must fail, so for this 52-high layout 30 is the largest vertical offset these
            // cases accept.
            candidate.LayoutVertical = 30.001f;
            Require(candidate, false);
            candidate.LayoutVertical = float.NaN;
            Require(candidate, false);
            candidate.LayoutVertical = 30f;
            // Moving the layout position to (1, 1) while everything else stays at the accepted
            // state must fail.
            candidate.LayoutPosition = Vector2.one;
            Require(candidate, false);
            // A retained decision with no fine check must pass when the vertical offset matches
            // the previous one (30 and 30), and fail once the previous offset is 0.
            candidate = sample; candidate.DecisionNearest = candidate.FineChecked =
                candidate.FineCloser = false; candidate.DecisionRetained = true;
            candidate.LayoutVertical = candidate.PreviousVertical = 30f;
            Require(candidate, true);
            candidate.PreviousVertical = 0f; Require(candidate, false);
            // The fixed tags syntheticMetadata=True and actualCombat=False mark this line as
            // coming from synthetic samples.
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[CompanionFineObservationControls] checks={0} passed=True " +
                    "syntheticMetadata=True actualCombat=False", checks));
            return checks;
        }

        /// <summary>
        /// Checks one side-placement observation. The decision must be fresh, and any horizontal
        /// shift must stay within a quarter of the layout width, capped at 64. When a side
        /// candidate was checked, the rest must match the only case in which side placement is
        /// allowed.
        /// </summary>
        static bool SideObservationValid(
            AscentWorldUi.DevelopmentCompanionPlacement sample) {
            if (!sample.DecisionFresh) return false;
            // A non-zero horizontal offset must be finite, the layout width must be finite and
            // positive, and |offset| must be at most min(64, width * .25). For example, a width of
            // 180 gives a limit of 45, so 22.5 passes and 46 fails. A width of 400 gives a limit
            // of 64.
            if (sample.LayoutHorizontal != 0f &&
                    (!(float.IsFinite(sample.LayoutHorizontal) && float.IsFinite(sample.LayoutSize.x) &&
                        sample.LayoutSize.x > 0f) || Mathf.Abs(sample.LayoutHorizontal) >
                            Mathf.Min(64f, sample.LayoutSize.x * .25f))) return false;
            // If no side candidate was checked, the observation is valid exactly when no side was
            // selected, and no other field is looked at.
            if (!sample.SideChecked) return !sample.SideSelected;
            // A checked side needs a fresh nearest decision that is not retained and has no origin
            // handoff. The history must match, the preferred candidate must have been checked and
            // found blocked, and the column must be 0. SideSelected must equal (offset != 0), and
            // 0 <= nearest <= vertical, with both finite. A selected side also needs the same lane
            // as before, nearest strictly below vertical, and an unblocked side candidate.
            return sample.DecisionNearest && !sample.DecisionRetained &&
                !sample.OriginHandoff &&
                sample.HistoryBreak == AscentWorldUi.CompanionHistoryBreak.Matched &&
                sample.PreferredChecked &&
                sample.PreferredBlocks != AscentWorldUi.CompanionCandidateBlocks.None &&
                sample.DecisionColumn == 0 &&
                sample.SideSelected == (sample.LayoutHorizontal != 0f) &&
                float.IsFinite(sample.VerticalDistance) &&
                float.IsFinite(sample.NearestDistance) && sample.NearestDistance >= 0f &&
                sample.NearestDistance <= sample.VerticalDistance &&
                (!sample.SideSelected || (sample.LayoutHorizontal != 0f &&
                        sample.DecisionLane == sample.PreviousLane &&
                        sample.NearestDistance < sample.VerticalDistance &&
                        sample.SideBlocks == AscentWorldUi.CompanionCandidateBlocks.None));
        }

        public static int DevelopmentCompanionSideObservationChecks() {
            // The baseline must pass. Its offset of 22.5 is within min(64, 180 * .25) = 45, its
            // nearest distance of 22.5 is below the vertical distance of 48, and the lane stays at
            // 1.
            AscentWorldUi.DevelopmentCompanionPlacement sample =
                new AscentWorldUi.DevelopmentCompanionPlacement {
                    DecisionFresh = true, SideChecked = true, SideSelected = true,
                    DecisionNearest = true,
                    HistoryBreak = AscentWorldUi.CompanionHistoryBreak.Matched,
                    PreferredChecked = true,
                    PreferredBlocks = AscentWorldUi.CompanionCandidateBlocks.FixedHud,
                    LayoutHorizontal = 22.5f,
                    LayoutSize = new Vector2(180f, 40f), NearestDistance = 22.5f,
                    VerticalDistance = 48f, DecisionLane = 1, PreviousLane = 1
                };
            int checks = 0;
            void Require(AscentWorldUi.DevelopmentCompanionPlacement candidate, bool expected) {
                bool actual = SideObservationValid(candidate);
                if (actual != expected)
                    throw new InvalidOperationException(
                        "Companion side observation no longer proves its model boundary");
                checks++;
            }
            Require(sample, true);
            // SideChecked is false while SideSelected stays true, so SideObservationValid takes
            // its early return, which yields !SideSelected, that is false.
            var candidate = sample; candidate.SideChecked = false; Require(candidate, false);
            candidate = sample; candidate.SideBlocks =
                AscentWorldUi.CompanionCandidateBlocks.Subtitle; Require(candidate, false);
            // 46 is just over the 45 limit for a width of 180.
            candidate = sample; candidate.LayoutHorizontal = 46f; Require(candidate, false);
            candidate = sample; candidate.LayoutHorizontal = float.NaN;
            Require(candidate, false);
            // A zero width fails the finite-positive width clause before the size limit is
            // applied.
            candidate = sample; candidate.LayoutSize.x = 0f; Require(candidate, false);
            // A selected side with no horizontal offset breaks the rule that SideSelected ==
            // (LayoutHorizontal != 0).
            candidate = sample; candidate.LayoutHorizontal = 0f; Require(candidate, false);
            candidate = sample; candidate.SideSelected = false; Require(candidate, false);
            candidate = sample; candidate.DecisionLane = 0; Require(candidate, false);
            // A nearest distance equal to the vertical distance (48) meets the <= rule but fails
            // the strict < that applies to a selected side.
            candidate = sample; candidate.NearestDistance = sample.VerticalDistance;
            Require(candidate, false);
            candidate = sample;
            // A nearest distance of 49 is over the vertical distance of 48, so it fails the <=
            // rule.
            candidate.NearestDistance = sample.VerticalDistance + 1f;
            Require(candidate, false);
            candidate = sample; candidate.VerticalDistance = float.NaN;
            Require(candidate, false);
            candidate = sample; candidate.DecisionRetained = true; Require(candidate, false);
            candidate = sample; candidate.OriginHandoff = true; Require(candidate, false);
            candidate = sample; candidate.PreferredChecked = false; Require(candidate, false);
            candidate = sample;
            candidate.PreferredBlocks = AscentWorldUi.CompanionCandidateBlocks.None;
            Require(candidate, false);
            candidate = sample;
            candidate.HistoryBreak = AscentWorldUi.CompanionHistoryBreak.Origin;
            Require(candidate, false);
            candidate = sample; candidate.DecisionColumn = 1; Require(candidate, false);
            candidate = sample; candidate.DecisionNearest = false;
            Require(candidate, false);
            candidate = sample; candidate.DecisionFresh = false; Require(candidate, false);
            // Without a selected side, a nearest distance of 48 equal to the vertical distance is
            // accepted, because the strict comparison applies only to a selected side.
            candidate = sample; candidate.SideSelected = false;
            candidate.LayoutHorizontal = 0f; candidate.NearestDistance = 48f;
            Require(candidate, true);
            // With no side checked and none selected, the early return accepts the sample even
            // though the decision is retained and not nearest.
            candidate = sample; candidate.DecisionNearest = candidate.SideChecked =
                candidate.SideSelected = false; candidate.DecisionRetained = true;
            Require(candidate, true);
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[CompanionSideObservationControls] checks={0} passed=True " +
                    "syntheticMetadata=True actualCombat=False", checks));
            return checks;
        }

        /// <summary>
        /// Checks an observation of the released origin lane. An unchecked lane must show no origin
        /// handoff or origin break. A checked lane needs an Origin break and sane lane and travel
        /// values, and a handoff must keep the previous lane, offsets and position while staying
        /// within size-derived limits.
        /// </summary>
        static bool OriginReleasedObservationValid(
            AscentWorldUi.DevelopmentCompanionPlacement sample) {
            if (!sample.DecisionFresh) return false;
            // Without a lane check the sample is valid only when there is no handoff and the
            // history break is anything other than Origin.
            if (!sample.OriginReleasedLaneChecked)
                return !sample.OriginHandoff &&
                    sample.HistoryBreak != AscentWorldUi.CompanionHistoryBreak.Origin;
            // The Clear flag must agree with the Blocks value (Clear exactly when Blocks is None).
            // Travel must be over 16, and the previous lane must lie in -8..8.
            return sample.HistoryBreak == AscentWorldUi.CompanionHistoryBreak.Origin &&
                !sample.PreferredChecked && !sample.DecisionRetained &&
                !sample.DecisionNearest && sample.PreviousLane >= -8 &&
                sample.PreviousLane <= 8 && float.IsFinite(sample.OriginTravel) &&
                sample.OriginTravel > 16f &&
                float.IsFinite(sample.OriginReleasedLanePosition.x) &&
                float.IsFinite(sample.OriginReleasedLanePosition.y) &&
                sample.OriginReleasedLaneClear ==
                    (sample.OriginReleasedLaneBlocks ==
                        AscentWorldUi.CompanionCandidateBlocks.None) &&
                (!sample.OriginHandoff || (sample.OriginReleasedLaneClear &&
                    sample.PreviousLane != 0 && Mathf.Abs(sample.PreviousLane) <= 3 &&
                    sample.OriginTravel <= Mathf.Min(24f,
                        sample.LayoutSize.y * .5f) &&
                    sample.DecisionColumn == 0 &&
                    sample.DecisionLane == sample.PreviousLane &&
                    sample.LayoutHorizontal == sample.PreviousHorizontal &&
                    float.IsFinite(sample.LayoutHorizontal) &&
                    float.IsFinite(sample.LayoutSize.x) && sample.LayoutSize.x > 0f &&
                    Mathf.Abs(sample.LayoutHorizontal) <=
                        Mathf.Min(64f, sample.LayoutSize.x * .25f) &&
                    sample.LayoutVertical == sample.PreviousVertical &&
                    float.IsFinite(sample.LayoutVertical) &&
                    float.IsFinite(sample.LayoutSize.y) && sample.LayoutSize.y > 0f &&
                    Mathf.Abs(sample.LayoutVertical) <=
                        (sample.LayoutSize.y + 8f) * .5f &&
                    Vector2.Distance(sample.LayoutPosition,
                        sample.OriginReleasedLanePosition) < .05f));
        }

        public static int DevelopmentCompanionOriginReleasedChecks() {
            // The baseline has no handoff. Its travel of 16.1 is just over the strict limit of 16,
            // and its lane is clear with no blocks, so the Clear flag and the Blocks value agree.
            AscentWorldUi.DevelopmentCompanionPlacement sample =
                new AscentWorldUi.DevelopmentCompanionPlacement {
                    DecisionFresh = true,
                    HistoryBreak =
                        AscentWorldUi.CompanionHistoryBreak.Origin,
                    OriginReleasedLaneChecked = true,
                    OriginReleasedLaneClear = true, OriginTravel = 16.1f
                };
            int checks = 0;
            void Require(
                AscentWorldUi.DevelopmentCompanionPlacement candidate, bool expected) {
                bool actual = OriginReleasedObservationValid(candidate);
                if (actual != expected)
                    throw new InvalidOperationException(
                        "Companion origin-release observation no longer proves its "
                            + "model boundary");
                checks++;
            }
            Require(sample, true);
            // A blocked lane that is correctly reported as not clear is still valid when there is
            // no handoff, because only a handoff needs a clear lane.
            var candidate = sample;
            candidate.OriginReleasedLaneClear = false;
            candidate.OriginReleasedLaneBlocks =
                AscentWorldUi.CompanionCandidateBlocks.Target;
            Require(candidate, true);
            // A lane marked clear but blocked by Target must fail because the Clear flag and the
            // Blocks value disagree.
            candidate = sample;
            candidate.OriginReleasedLaneBlocks =
                AscentWorldUi.CompanionCandidateBlocks.Target;
            Require(candidate, false);
            // A travel of exactly 16 fails the strict > 16 rule.
            candidate = sample; candidate.OriginTravel = 16f; Require(candidate, false);
            candidate = sample; candidate.OriginTravel = float.NaN;
            Require(candidate, false);
            candidate = sample;
            candidate.OriginReleasedLanePosition.x = float.PositiveInfinity;
            Require(candidate, false);
            candidate = sample; candidate.PreferredChecked = true; Require(candidate, false);
            candidate = sample; candidate.DecisionRetained = true; Require(candidate, false);
            candidate = sample; candidate.DecisionNearest = true; Require(candidate, false);
            // A previous lane of 9 is outside the -8..8 range.
            candidate = sample; candidate.PreviousLane = 9; Require(candidate, false);
            candidate = sample; candidate.DecisionFresh = false; Require(candidate, false);
            candidate = sample;
            // A checked lane needs an Origin break, so a Frame break fails.
            candidate.HistoryBreak = AscentWorldUi.CompanionHistoryBreak.Frame;
            Require(candidate, false);
            // Clearing the lane check while keeping the Origin break fails. Clearing it and
            // switching to a Matched break passes.
            candidate = sample; candidate.OriginReleasedLaneChecked = false;
            Require(candidate, false);
            candidate = sample; candidate.OriginReleasedLaneChecked = false;
            candidate.HistoryBreak = AscentWorldUi.CompanionHistoryBreak.Matched;
            Require(candidate, true);
            // From here on, sample itself becomes a handoff baseline. The later cases copy from
            // it, and sample is changed again at 345 and 353. Lane 2 and height 52 give a travel
            // cap of min(24, 26) = 24, so 16.1 passes. The layout and released positions both stay
            // at their defaults, so their distance is 0.
            sample.OriginHandoff = true;
            sample.DecisionLane = sample.PreviousLane = 2;
            sample.LayoutSize = new Vector2(180f, 52f);
            Require(sample, true);
            candidate = sample;
            // A handoff needs a clear lane, so a lane blocked by a subtitle fails.
            candidate.OriginReleasedLaneClear = false;
            candidate.OriginReleasedLaneBlocks = AscentWorldUi.CompanionCandidateBlocks.Subtitle;
            Require(candidate, false);
            // Lane 4 exceeds the |lane| <= 3 limit, and lane 0 fails the non-zero rule.
            candidate = sample; candidate.DecisionLane = candidate.PreviousLane = 4;
            Require(candidate, false);
            candidate = sample; candidate.DecisionLane = candidate.PreviousLane = 0;
            Require(candidate, false);
            // A travel of 24.1 exceeds min(24, 52 * .5) = 24.
            candidate = sample; candidate.OriginTravel = 24.1f; Require(candidate, false);
            // A height of 32 lowers the travel cap to 16, so no travel can be both over 16 and at
            // most 16.
            candidate = sample; candidate.LayoutSize.y = 32f; Require(candidate, false);
            candidate = sample; candidate.DecisionColumn = 1; Require(candidate, false);
            // A decision lane of -1 no longer equals the previous lane of 2.
            candidate = sample; candidate.DecisionLane = -1; Require(candidate, false);
            // A layout position of (1, 0) is 1 away from the released position, which is over the
            // .05 tolerance.
            candidate = sample; candidate.LayoutPosition = Vector2.right; Require(candidate, false);
            // A matching horizontal offset of 32 is within min(64, 180 * .25) = 45. The following
            // cases break the equality (0 against 32), exceed the limit (46), or make the value
            // non-finite.
            sample.PreviousHorizontal = sample.LayoutHorizontal = 32f;
            Require(sample, true);
            candidate = sample; candidate.LayoutHorizontal = 0f; Require(candidate, false);
            candidate = sample; candidate.PreviousHorizontal =
                candidate.LayoutHorizontal = 46f; Require(candidate, false);
            candidate = sample; candidate.PreviousHorizontal =
                candidate.LayoutHorizontal = float.NaN; Require(candidate, false);
            candidate = sample; candidate.LayoutSize.x = 0f; Require(candidate, false);
            // A vertical offset of -30 sits exactly on the (52 + 8) * .5 = 30 bound and must pass.
            // -30.001 just past it must fail.
            sample.PreviousVertical = sample.LayoutVertical = -30f; Require(sample, true);
            candidate = sample; candidate.LayoutVertical = 0f; Require(candidate, false);
            candidate = sample; candidate.PreviousVertical =
                candidate.LayoutVertical = -30.001f; Require(candidate, false);
            candidate = sample; candidate.PreviousVertical =
                candidate.LayoutVertical = float.NaN; Require(candidate, false);
            // A height of 0 fails both the positive height rule and the travel cap, which drops to
            // min(24, 0) = 0.
            candidate = sample; candidate.LayoutSize.y = 0f; Require(candidate, false);
            candidate = sample; candidate.DecisionRetained = true; Require(candidate, false);
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[CompanionOriginReleasedControls] checks={0} passed=True " +
                    "syntheticMetadata=True actualCombat=False", checks));
            return checks;
        }

        /// <summary>
        /// Valid only if both the target reservation and the health bar reservation have consistent
        /// counts, the leader clearance was checked, and each domain's flag in LeaderBlocks is set
        /// exactly when that reservation's count is positive. The clearance rule holds even when
        /// both counts are 0.
        /// </summary>
        static bool CompanionLeaderReservationsValid(
            AscentWorldUi.DevelopmentCompanionPlacement sample) {
            return LeaderReservation(sample.LeaderTargetReservation,
                    AscentWorldUi.CompanionLeaderBlocks.Target) &&
                LeaderReservation(sample.LeaderHealthBarReservation,
                    AscentWorldUi.CompanionLeaderBlocks.HealthBar);
            bool LeaderReservation(AscentWorldUi.CompanionLeaderReservation value,
                    AscentWorldUi.CompanionLeaderBlocks domain) {
                return ReservationCountsValid(value) && sample.LeaderClearanceChecked &&
                    sample.LeaderBlocks.HasFlag(domain) == (value.Count > 0);
            }
        }

        /// <summary>
        /// All counts must be non-negative, and neither covered count may exceed the total. For
        /// example, Count 1 with OriginCovered 2 fails, and EndCovered -1 fails.
        /// </summary>
        static bool ReservationCountsValid(
            AscentWorldUi.CompanionLeaderReservation value) => value.Count >= 0 &&
            value.OriginCovered >= 0 && value.OriginCovered <= value.Count &&
            value.EndCovered >= 0 && value.EndCovered <= value.Count;

        public static int DevelopmentCompanionLeaderReservationContextChecks() {
            int checks = 0;
            // A checked clearance with no blocks and zero counts is the smallest valid case.
            AscentWorldUi.DevelopmentCompanionPlacement sample =
                new AscentWorldUi.DevelopmentCompanionPlacement {
                    LeaderClearanceChecked = true
                };
            void Require(
                    AscentWorldUi.DevelopmentCompanionPlacement candidate, bool expected) {
                if (CompanionLeaderReservationsValid(candidate) != expected)
                    throw new InvalidOperationException(
                        "Companion leader reservation no longer proves its model boundary");
                checks++;
            }
            Require(sample, true);
            // The cases up to 408 change candidate step by step. A Target flag with a count of 0
            // fails, and setting the count to 1 makes it pass.
            var candidate = sample;
            candidate.LeaderBlocks = AscentWorldUi.CompanionLeaderBlocks.Target;
            Require(candidate, false);
            candidate.LeaderTargetReservation.Count = 1;
            Require(candidate, true);
            // OriginCovered 2 against a Count of 1 fails. Restoring it to 1 and setting EndCovered
            // to -1 fails on the other bound.
            candidate.LeaderTargetReservation.OriginCovered = 2;
            Require(candidate, false);
            candidate.LeaderTargetReservation.OriginCovered = 1;
            candidate.LeaderTargetReservation.EndCovered = -1;
            Require(candidate, false);
            candidate = sample;
            // A health bar count of 1 without the HealthBar flag fails. Adding the flag passes.
            // Clearing LeaderClearanceChecked then fails even though the counts and flags agree.
            candidate.LeaderHealthBarReservation.Count = 1;
            Require(candidate, false);
            candidate.LeaderBlocks = AscentWorldUi.CompanionLeaderBlocks.HealthBar;
            Require(candidate, true);
            candidate.LeaderClearanceChecked = false;
            Require(candidate, false);
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[CompanionLeaderReservationContextControls] checks={0} " +
                    "passed=True syntheticMetadata=True actualCombat=False", checks));
            return checks;
        }

        /// <summary>
        /// Rejects a leader observation that is stale or not matched by the classifier, or whose
        /// state is Unavailable. LeaderVisible must equal (state == Visible), and a visible leader
        /// needs a visible companion. Visible and Reserved need a clearance check. After a checked
        /// clearance, every state except Merged and the three Late* states must have no blocks
        /// exactly when it is Visible.
        /// </summary>
        static bool CompanionLeaderContextValid(
                AscentWorldUi.DevelopmentCompanionPlacement sample) {
            if (!sample.LeaderFresh || !sample.LeaderClassifierMatched ||
                    sample.LeaderState == AscentWorldUi.CompanionLeaderState.Unavailable ||
                    (sample.LeaderVisible &&
                        sample.LeaderState != AscentWorldUi.CompanionLeaderState.Visible) ||
                    (sample.LeaderState == AscentWorldUi.CompanionLeaderState.Visible &&
                        !sample.LeaderVisible) ||
                    (sample.LeaderVisible && !sample.Visible) ||
                    (!sample.LeaderClearanceChecked &&
                        (sample.LeaderState == AscentWorldUi.CompanionLeaderState.Visible ||
                            sample.LeaderState == AscentWorldUi.CompanionLeaderState.Reserved)) ||
                    (sample.LeaderClearanceChecked &&
                        sample.LeaderState != AscentWorldUi.CompanionLeaderState.Merged &&
                        sample.LeaderState != AscentWorldUi.CompanionLeaderState.LateLocatorReserved &&
                        sample.LeaderState != AscentWorldUi.CompanionLeaderState.LateLocatorLineContact &&
                        sample.LeaderState != AscentWorldUi.CompanionLeaderState.LateStatusReserved &&
                        ((sample.LeaderBlocks == AscentWorldUi.CompanionLeaderBlocks.None) !=
                            (sample.LeaderState == AscentWorldUi.CompanionLeaderState.Visible))))
                return false;
            return true;
        }

        public static int DevelopmentCompanionLeaderContextChecks() {
            int checks = 0;
            // The baseline is a fresh, matched, visible leader with a checked clearance and no
            // blocks, which satisfies every clause.
            AscentWorldUi.DevelopmentCompanionPlacement sample =
                new AscentWorldUi.DevelopmentCompanionPlacement {
                    Visible = true, LeaderFresh = true, LeaderVisible = true,
                    LeaderClearanceChecked = true, LeaderClassifierMatched = true,
                    LeaderState = AscentWorldUi.CompanionLeaderState.Visible
                };
            void Require(
                    AscentWorldUi.DevelopmentCompanionPlacement candidate, bool expected) {
                if (CompanionLeaderContextValid(candidate) != expected)
                    throw new InvalidOperationException(
                        "Companion leader context no longer proves its model boundary");
                checks++;
            }
            Require(sample, true);
            var candidate = sample;
            candidate.LeaderFresh = false;
            Require(candidate, false);
            candidate = sample;
            candidate.LeaderClassifierMatched = false;
            Require(candidate, false);
            candidate = sample;
            // The Reserved state with LeaderVisible still true fails because LeaderVisible must
            // equal (state == Visible).
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.Reserved;
            Require(candidate, false);
            candidate = sample;
            candidate.LeaderVisible = false;
            Require(candidate, false);
            candidate = sample; candidate.Visible = false; Require(candidate, false);
            // The Visible state without a clearance check fails, as does a Visible state with
            // HealthBar blocks, because a Visible state after a checked clearance must have no
            // blocks.
            candidate = sample; candidate.LeaderClearanceChecked = false; Require(candidate, false);
            candidate = sample;
            candidate.LeaderBlocks =
                AscentWorldUi.CompanionLeaderBlocks.HealthBar;
            Require(candidate, false);
            // The cases below change candidate step by step. Reserved with HealthBar blocks and a
            // non-visible leader passes. Removing the blocks fails, because a non-Visible state
            // then has no blocks.
            candidate.LeaderVisible = false;
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.Reserved;
            Require(candidate, true);
            candidate.LeaderBlocks = AscentWorldUi.CompanionLeaderBlocks.None;
            Require(candidate, false);
            candidate.LeaderClearanceChecked = false;
            // Without a clearance check only Visible and Reserved are refused, so NearPanel
            // passes. StatusHidden also passes with the companion hidden, because LeaderVisible is
            // false.
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.NearPanel;
            Require(candidate, true);
            candidate.Visible = false;
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.StatusHidden;
            Require(candidate, true);
            candidate.LeaderClearanceChecked = true;
            candidate.LeaderBlocks = AscentWorldUi.CompanionLeaderBlocks.HealthBar;
            // Merged is exempt from the blocks rule, so HealthBar blocks are accepted.
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.Merged;
            Require(candidate, true);
            candidate.LeaderBlocks = AscentWorldUi.CompanionLeaderBlocks.None;
            // Each Late* state passes with no blocks but fails when LeaderVisible is set, because
            // LeaderVisible requires the Visible state.
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.LateLocatorReserved;
            Require(candidate, true);
            candidate.LeaderVisible = true;
            Require(candidate, false);
            candidate.LeaderVisible = false;
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.LateLocatorLineContact;
            Require(candidate, true);
            candidate.LeaderVisible = true;
            Require(candidate, false);
            candidate.LeaderVisible = false;
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.LateStatusReserved;
            Require(candidate, true);
            candidate.LeaderVisible = true;
            Require(candidate, false);
            candidate.LeaderVisible = false;
            // Unavailable is refused whatever the other fields hold.
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.Unavailable;
            Require(candidate, false);
            candidate.LeaderClearanceChecked = false;
            // Disabled and Mobile pass without a clearance check, because only Visible and
            // Reserved need one.
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.Disabled;
            Require(candidate, true);
            candidate.LeaderState = AscentWorldUi.CompanionLeaderState.Mobile;
            Require(candidate, true);
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[CompanionLeaderContextControls] checks={0} passed=True " +
                    "syntheticMetadata=True actualCombat=False", checks));
            return checks;
        }

        public static int DevelopmentCompanionPlacementContinuityChecks() {
            int checks = 0;
            // The reference frame is frame 10 in room 2 at 960x540, with a visible 180x40 sample.
            var before = new CompanionPlacementFrame {
                Frame = 10, Room = 2, Screen = new Vector2Int(960, 540),
                Sample = new AscentWorldUi.DevelopmentCompanionPlacement {
                    Actor = 7, Slot = 9, Camera = 4, Visible = true,
                    Size = new Vector2(180f, 40f), Copy = "status"
                }
            };
            // One frame later with nothing else changed is the only pairing this method expects to
            // be comparable.
            var after = before; after.Frame++;
            void Require(CompanionPlacementFrame candidate, bool expected) {
                bool actual = ComparableCompanionPlacements(before, candidate);
                if (actual != expected) throw new InvalidOperationException(
                    "Companion placement continuity proof is no longer sufficient");
                checks++;
            }
            Require(after, true);
            // Expected to fail: a two-frame gap, a different room or screen size, or a change to
            // actor, slot, camera, visibility, width or copy text.
            CompanionPlacementFrame value = after; value.Frame++;
            Require(value, false);
            value = after; value.Room++; Require(value, false);
            value = after; value.Screen = new Vector2Int(1920, 1080);
            Require(value, false);
            value = after; value.Sample.Actor++; Require(value, false);
            value = after; value.Sample.Slot++; Require(value, false);
            value = after; value.Sample.Camera++; Require(value, false);
            value = after; value.Sample.Visible = false; Require(value, false);
            value = after; value.Sample.Size.x++; Require(value, false);
            value = after; value.Sample.Copy = "changed";
            Require(value, false);
            // A hidden reference frame makes the pairing fail even though the later frame is
            // unchanged.
            before.Sample.Visible = false;
            Require(after, false);
            // The offset-step cases expect that moving Position and Projected together by 20
            // counts as 0 placement movement, while a further +80 on Position alone counts as 80.
            var first = after.Sample;
            var second = first;
            second.Position = new Vector2(20f, 0f);
            second.Projected = new Vector2(20f, 0f);
            // These cases and the clamp cases call their helpers directly instead of Require, so
            // each increments checks itself.
            checks++;
            if (CompanionOffsetStep(first, second) != 0f)
                throw new InvalidOperationException(
                    "Projection movement became placement movement");
            second.Position.x += 80f;
            checks++;
            if (CompanionOffsetStep(first, second) != 80f)
                throw new InvalidOperationException(
                    "Placement movement was discarded");
            // Layout continuity needs a fresh decision on both samples and equal bounds, safe
            // area, pixel rect and scale.
            void RequireLayout(AscentWorldUi.DevelopmentCompanionPlacement candidate,
                    bool expected) {
                bool actual = first.DecisionFresh && candidate.DecisionFresh &&
                    first.LayoutBounds == candidate.LayoutBounds &&
                    first.LayoutSafe == candidate.LayoutSafe &&
                    first.LayoutPixelRect == candidate.LayoutPixelRect &&
                    first.LayoutScale == candidate.LayoutScale;
                if (actual != expected) throw new InvalidOperationException(
                    "Companion layout continuity proof is no longer sufficient");
                checks++;
            }
            // With both samples fresh and equal layout fields, the pairing passes. Each single
            // change after this (stale candidate, wider bounds, taller safe area, wider pixel
            // rect, larger scale) fails.
            first.DecisionFresh = second.DecisionFresh = true;
            RequireLayout(second, true);
            var candidate = second; candidate.DecisionFresh = false;
            RequireLayout(candidate, false);
            candidate = second;
            candidate.LayoutBounds.width++; RequireLayout(candidate, false);
            candidate = second;
            candidate.LayoutSafe.height++; RequireLayout(candidate, false);
            candidate = second;
            candidate.LayoutPixelRect.width++; RequireLayout(candidate, false);
            candidate = second; candidate.LayoutScale++; RequireLayout(candidate, false);
            // A stale first sample fails even when the candidate is fresh and identical.
            first.DecisionFresh = false;
            RequireLayout(second, false);
            // The lane position minus the nominal position is expected to give a signed
            // correction: (20, 94) - (20, 100) = (0, -6).
            second.LayoutNominalPosition = new Vector2(20f, 100f);
            second.LayoutLanePosition = new Vector2(20f, 94f);
            checks++;
            if (CompanionClampCorrection(second) != new Vector2(0f, -6f))
                throw new InvalidOperationException(
                    "Clamp witness lost signed correction");
            // An unclamped first sample has a correction of zero, so its distance from (0, -6) is
            // expected to be 6.
            first.LayoutNominalPosition = new Vector2(10f, 90f);
            first.LayoutLanePosition = first.LayoutNominalPosition;
            checks++;
            if (Vector2.Distance(CompanionClampCorrection(first),
                    CompanionClampCorrection(second)) != 6f)
                throw new InvalidOperationException(
                    "Clamp movement witness mismatch");
            // Once the lane equals the nominal position the correction must be zero, even though
            // the nominal position itself differs from the first sample's.
            second.LayoutLanePosition = second.LayoutNominalPosition;
            checks++;
            if (CompanionClampCorrection(second) != Vector2.zero)
                throw new InvalidOperationException(
                    "Unclamped translation became correction");
            // Unlike the other check methods, this one returns its count without writing a log
            // line.
            return checks;
        }
    }
}
