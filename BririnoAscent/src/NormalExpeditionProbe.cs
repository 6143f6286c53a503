/*
 * A diagnostic probe for the expedition, split across partial files; this part holds rune-dash
 * tracing and companion-label checks. For a boss in phase 2 or later whose fissure attack covers
 * the player, DriveNaturalRuneDash submits one synthetic sideways dash per (enemy, plan revision)
 * near the end of the telegraph. It also opens a timed observation window.
 * DevelopmentRecordRuneDash logs numbered events only inside that window, and an end-of-frame
 * coroutine captures screenshots on the frames those calls store. Static helpers classify hidden
 * companion labels, check merge witnesses, compare consecutive placements, build log detail
 * strings and validate fine vertical offsets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NormalExpeditionProbe : MonoBehaviour
    {
        /// <summary>
        /// Source of the enemy list and the player that the rune-dash routines scan and drive.
        /// </summary>
        private AscentGame game;
        private int displayWidth;
        private int displayHeight;
        private bool displayReady;
        private string directory;
        private bool pacingReplay;
        private bool roomEntryNoticeTrace;
        private bool decisionMenuReadability;
        private int roomEntryRouteMenuFrames;
        private int roomEntryBlessingMenuFrames;
        private int roomEntryRuntimeErrors;
        /// <summary>
        /// Shared by every rune-dash log line: a running event number plus the enemy instance ID
        /// and plan revision of the most recently observed fissure warning.
        /// </summary>
        private static int runeDashEvent;
        private static int runeDashEnemy;
        private static int runeDashRevision;
        /// <summary>
        /// Set when a dash input is submitted and cleared after the first travel-frame screenshot,
        /// so each submission yields at most one travel capture.
        /// </summary>
        private bool runeDashCapturePending;
        /// <summary>
        /// Whether the dash-queue state has been sampled in the current observation window, and the
        /// last sampled value; together they detect when the queue state changes.
        /// </summary>
        private bool runeDashAbilitySeen;
        private bool runeDashAbilityQueued;
        /// <summary>
        /// Tallies of dash-ability readout checks made at frame end, and how many of them found the
        /// readout not ready.
        /// </summary>
        private int runeDashAbilityChecks;
        private int runeDashAbilityFailures;
        private bool runeDashWasYielding;
        private int runeDashYieldFrames;
        private bool traceExecution;
        private bool overheadBarTrace;
        /// <summary>
        /// Ends the end-of-frame observation loop once set.
        /// </summary>
        private bool finished;
        private bool enemyArrivalTrace;
        private bool detailedTargetTrace;
        private bool damageLaneTrace;
        private bool targetDamageTrace;
        private bool targetAssociationTrace;
        private bool targetTextTrace;
        private bool locatorLocaleTrace;
        private bool locatorLocaleFailureCaptured;
        private bool normalWarningTrace;
        private bool normalWarningFailureCaptured;
        private bool companionAudioTrace;
        private bool companionAudioFailureCaptured;
        private int companionAudioFrames;
        private int companionAudioStatuses;
        private int companionAudioJointFrames;
        private int companionAudioOverlapFrames;
        private int companionAudioReadableErrors;
        private int companionPlacementFrames;
        private int companionPlacementSamplesCount;
        private int companionPlacementHiddenFrames;
        private int companionPlacementHiddenSamples;
        private int companionPlacementOverflowFrames;
        private int companionPlacementOverflowSamples;
        private int companionPlacementHorizontalSamples;
        private int companionPlacementPairs;
        private float companionPlacementMaxStep;
        private float companionProjectionMaxStep;
        private float companionOffsetMaxStep;
        private int companionRetainedFrames;
        private int companionRetainedSamples;
        private int companionRetainedNonzeroSamples;
        private int companionRetainedPairs;
        private float companionRetainedMaxOffsetStep;
        private bool companionPlacementHiddenCaptured;
        private bool companionPlacementStepCaptured;
        private bool companionDecisionTrace;
        private bool companionOriginPairCapture;
        private bool companionHiddenTrace;
        private ProtectedCharacterLocatorHud companionHiddenLocator;
        private int companionHiddenObserved;
        private int companionHiddenTotal;
        private int companionHiddenMerged;
        private int companionHiddenOverflow;
        private int companionHiddenBoth;
        private int companionHiddenUnexplained;
        private int companionHiddenStale;
        private int companionHiddenMergeVerified;
        private int companionHiddenEvidenceErrors;
        private int companionDecisionSamples;
        private int companionDecisionFreshErrors;
        private int companionDecisionClassifierErrors;
        private int companionDecisionPairs;
        private int companionDecisionLargePairs;
        private float companionDecisionMaxLayoutStep;
        private float companionDecisionMaxProjectionDelta;
        private float companionDecisionMaxPositionDelta;
        private int companionOriginReleasedSamples;
        private int companionOriginReleasedClear;
        private int companionOriginReleasedBlocked;
        private int companionOriginReleasedHidden;
        private int companionOriginReleasedErrors;
        private int companionOriginReleasedLargeClear;
        private int companionOriginReleasedLargeBlocked;
        private int companionOriginHandoffSamples;
        private int companionOriginHandoffVisible;
        private int companionOriginHandoffErrors;
        private int companionSideHandoffSamples;
        private int companionSideHandoffVisible;
        private int companionFineHandoffSamples;
        private int companionFineHandoffVisible;
        private int companionFineChecked;
        private int companionFineCloser;
        private int companionFineVisible;
        private int companionFineErrors;
        private int companionFineApplied;
        private int companionFineRetained;
        private float companionFineMaxGain;
        private float companionOriginReleasedMaxTravel;
        private float companionOriginReleasedMaxLargeStep;
        private int companionNearestSamples;
        private int companionNearestImprovedSamples;
        private int companionNearestErrors;
        private int companionSideChecked;
        private int companionSideSelected;
        private int companionSideVisible;
        private int companionSideRetained;
        private int companionSideErrors;
        private float companionSideMaxGain;
        private float companionNearestMaxDistance;
        private float companionNearestMaxLegacyDistance;
        private float companionNearestMaxGain;
        private bool companionLeaderTrace;
        private bool companionLeaderFailureCaptured;
        private int companionLeaderFrames;
        private int companionLeaderSamples;
        private int companionLeaderErrors;
        private float companionLeaderMaxAnchorDelta;
        private int companionLeaderContextSamples;
        private int companionLeaderContextErrors;
        private int companionLeaderLargePairs;
        private int companionLeaderLargeVisible;
        private int companionLeaderActivationChanges;
        private int companionLeaderForcedResets;
        private int companionLeaderGeometryFrames;
        private int companionLeaderGeometryRequests;
        private int companionLeaderGeometryWrites;
        private int companionBackdropFrames;
        private int companionBackdropRequests;
        private int companionBackdropWrites;
        private int companionBackdropSamples;
        private int companionBackdropErrors;
        private int companionStatusSizeResetRequests;
        private int companionStatusSizeResetsAvoided;
        private bool companionLeaderContextFailureCaptured;
        private int companionLeaderReservationErrors;
        private int normalWarningFrames;
        private int normalWarningLabels;
        private int normalWarningErrors;
        private int normalWarningIdentityErrors;
        private int normalWarningReadableErrors;
        private int normalWarningCameraMismatches;
        private int normalWarningMovingCameraFrames;
        private float normalWarningMaxCameraStep;
        private float normalWarningMaxCameraAngle;
        private int locatorLocaleFrames;
        private int locatorLocaleLabels;
        private int locatorGuardLabels;
        private int locatorUntranslatedLabels;
        private int locatorIncompleteLabels;
        private int locatorWrongFontLabels;
        private bool targetTextFailureCaptured;
        private bool targetExposureCaptured;
        private bool targetBackdropCorrectionCaptured;
        private bool targetBackdropUnchangedCaptured;
        private int targetTextFrames;
        private int targetTextReadableErrors;
        private int targetTextHudOverlapFrames;
        private int targetTextClipFrames;
        private int targetTextWrappedFrames;
        private int targetTextMaxLines;
        private int targetTextUntranslatedFrames;
        private bool targetTextSingleLine12Preview;
        private int targetAnchoredFrames;
        private int targetAnchoredAppliedFrames;
        private int targetAnchoredErrors;
        private int targetAnchoredWrappedFrames;
        private float targetTextMaxPixels;
        private float targetTextMaxWidth;
        private int targetTextIncompleteFrames;
        private int targetAssociationFrames;
        private int targetAssociationFarFrames;
        private int targetAssociationStepFrames;
        private int targetAssociationPairs;
        private float targetAssociationMaxProjection;
        private float targetAssociationMaxPlacement;
        private float targetAssociationMaxStep;
        private int targetDamageVisibleFrames;
        private int targetDamageJointFrames;
        private int targetDamageOverlapFrames;
        private int targetDamageReservedFrames;
        private int targetDamageFallbackFrames;
        private int damageLaneFrames;
        private int damageLanePairFrames;
        private int damageLaneOverlapFrames;
        private int damageLaneScreenshots;
        private int damageLaneFaceFrames;
        private int damageLaneVisibleFrames;
        private int damageLaneExpandedOnlyFrames;
        private int damageLaneOffscreenOnlyFrames;
        private int detailedTargetFrames;
        private int detailedTargetBarFrames;
        private int detailedTargetStatusFrames;
        private int detailedTargetScreenshots;
        private int arrivalStartedRooms;
        private int arrivalCompletedRooms;
        private int arrivalScaleFailures;
        private int arrivalSurvivors;
        private int arrivalScreenshots;
        private int overheadFrames;
        private int overheadJointFrames;
        private int overheadOverlapFrames;
        private int overheadMaxOverlaps;
        private int overheadStatusMax;
        private int overheadBadgeMax;
        private int overheadScreenshots;
        /// <summary>
        /// Nullable, so "not supplied" stays distinct from a value of zero.
        /// </summary>
        private int? combatSeed;
        private int? pacingFps;
        private bool controlsApplied;
        private UnityEngine.Random.State originalRandomState;
        private int originalTargetFps;
        private int originalVsync;
        private float nextTraceSample;
        private HeroRoleId replayRole;
        private BuildPolicy buildPolicy;
        /// <summary>
        /// Requires manual play review plus both the exact probe flag and at least one argument
        /// starting with the capture-directory prefix; either missing disables the probe display.
        /// </summary>
        internal static bool DisplayRequested => DevelopmentStorageScope.ManualPlayReview && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNormalExpeditionProbe") >= 0 && Array.Exists(Environment.GetCommandLineArgs(), value => value.StartsWith("-ascentCaptureDirectory=", StringComparison.Ordinal));
        /// <summary>
        /// True when rune-dash tracing is configured and no network session is running; a null
        /// active launcher also counts as not running.
        /// </summary>
        internal static bool DevelopmentRuneDashRequested => runeDashConfigured && NetworkSessionLauncher.Active?.IsRunning != true;
        internal static bool DevelopmentRuneDashDecisionRequested => DevelopmentRuneDashWindow && HasRuneDashFlag("-ascentNaturalRuneDashDecisionTrace");
        /// <summary>
        /// Exact-match search of the raw command line, so a flag with a suffix or a different case
        /// does not match.
        /// </summary>
        private static bool HasRuneDashFlag(string flag) => Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0;
        internal static void DevelopmentCaptureRuneGroundContact()
        {
            // Stores the frame number only; the end-of-frame coroutine takes the ground-contact
            // screenshot when that frame finishes.
            if (DevelopmentRuneDashWindow) runeGroundCaptureFrame = Time.frameCount;
        }
        /// <summary>
        /// The window closes once Unity time passes the end set when a new fissure warning was
        /// first observed.
        /// </summary>
        internal static bool DevelopmentRuneDashWindow => DevelopmentRuneDashRequested && Time.time <= runeDashObservationEnd;
        internal static void DevelopmentRecordRuneDash(string stage, PlayerHero player, string detail = "", bool outsideWindow = false)
        {
            // Logging is skipped for a missing player or role, or when tracing is off. Outside the
            // window it is skipped too, unless the caller passes outsideWindow to record a late
            // stage anyway.
            if (player == null || player.Role == null || !DevelopmentRuneDashRequested || !outsideWindow && !DevelopmentRuneDashWindow) return;
            // This stage marks the frame the end-of-frame coroutine compares against when a travel
            // screenshot is pending.
            if (stage == "travel-after-movement") runeDashLastTravelFrame = Time.frameCount;
            // The transform's instance ID is prepended so log lines can be matched to the actor's
            // transform as well as to the component ID below.
            detail = $"actorTransform={((Transform)player.transform).GetInstanceID()} " + detail;
            // Pre-increment makes the first event number 1, and the number grows across all
            // players and warnings because the counter is static. Round-trip ("R") formatting
            // keeps times and health exact for comparison between lines.
            Debug.Log($"[NaturalRuneDashEvent] event={++runeDashEvent} stage={stage} frame={Time.frameCount} time={Time.timeAsDouble:R} delta={Time.deltaTime:R} actor={player.GetInstanceID()} role={player.Role.Id} contextEnemy={runeDashEnemy} contextRevision={runeDashRevision} position={((Transform)player.transform).position:F6} health={player.Health:R} dashes={player.DashesUsed} dashing={player.IsDashing} protected={player.DevelopmentDashInvulnerable} travel={player.DevelopmentDashTravelRemaining:R} cooldown={player.DashCooldownRemaining:R} survival={player.LastSurvivalSequence} outcome={player.LastSurvivalOutcome} action={player.LastSurvivalAction} {detail} syntheticInput=True forcedPhase=False clock=Unity observationOnly=True presentMatched=False capturesAffectTiming=True");
        }
        /// <summary>
        /// Tells the caller whether ordinary attack inputs should be held back so they do not
        /// interfere with the synthetic dash while a fissure threatens the player.
        /// </summary>
        private bool ShouldYieldNaturalRuneAttackInputs()
        {
            // Both the rune-dash trace and the separate yield option must be configured; otherwise
            // attacks are never held back.
            if (!DevelopmentRuneDashRequested || !runeDashYieldAttackConfigured) return false;
            // `.Where` would allocate during every update; this loop keeps the
            // diagnostic path cost a single scene enemy list iteration.
            foreach (EnemyAgent enemy in game.Enemies)
            {
                // Only unseen plans extend the window. Once DriveNaturalRuneDash adds a plan to
                // runeDashWarnings, that plan is skipped here, but the deadline already set still
                // stands.
                if (enemy == null || !enemy.IsBoss || enemy.BossPhase < 2 || enemy.DevelopmentBossAction != NetworkEnemyAction.BossFissure || !enemy.DevelopmentBossFissureContainsTarget(game.Player.transform) || enemy.DevelopmentNaturalRunePlanRevision <= 0 || enemy.AttackTelegraphRemaining <= 0f || runeDashWarnings.Contains((enemy.GetInstanceID(), enemy.DevelopmentNaturalRunePlanRevision))) continue;
                // Mathf.Max keeps the latest deadline, so overlapping plans never shorten it.
                // Example: at time 10 with 0.6 s of telegraph left and a 1.2 s projectile
                // lifetime, the deadline becomes 12.3.
                runeDashYieldUntil = Mathf.Max(runeDashYieldUntil, Time.time + enemy.AttackTelegraphRemaining + EnemyAttackTiming.BossFissure(enemy.BossPhase).ProjectileLifetime + 0.5f);
            }
            // The result stays true until the stored deadline passes, even after the threatening
            // plan has been recorded or has ended.
            return Time.time <= runeDashYieldUntil;
        }
        private void DriveNaturalRuneDash()
        {
            // Without the trace flag no synthetic input is ever sent.
            if (!DevelopmentRuneDashRequested) return;
            foreach (EnemyAgent enemy in game.Enemies)
            {
                // Same qualifying test as the yield check, except that an expired telegraph still
                // counts as observed here; the timing test comes below.
                if (enemy == null || !enemy.IsBoss || enemy.BossPhase < 2 || enemy.DevelopmentBossAction != NetworkEnemyAction.BossFissure || !enemy.DevelopmentBossFissureContainsTarget(game.Player.transform) || enemy.DevelopmentNaturalRunePlanRevision <= 0) continue;
                // A plan is identified by enemy instance ID plus plan revision, so a new revision
                // from the same boss counts as a new warning.
                var identity = (enemy.GetInstanceID(), enemy.DevelopmentNaturalRunePlanRevision);
                float remaining = enemy.AttackTelegraphRemaining;
                // HashSet.Add returns true only the first time, so the context reset and warning
                // log happen once per plan.
                if (runeDashWarnings.Add(identity))
                {
                    runeDashEnemy = identity.Item1;
                    runeDashRevision = identity.Item2;
                    runeDashAbilitySeen = false;
                    // The window end is set before logging the warning, because
                    // DevelopmentRecordRuneDash drops events outside an open window.
                    runeDashObservationEnd = Time.time + remaining + EnemyAttackTiming.BossFissure(enemy.BossPhase).ProjectileLifetime + 0.5f;
                    DevelopmentRecordRuneDash("warning-observed", game.Player, $"remaining={remaining:R} phase={enemy.BossPhase}");
                }
                // The late flag moves the dash from 0.28 s before the telegraph ends to 0.04 s, to
                // probe input timing near the deadline.
                float threshold = HasRuneDashFlag("-ascentNaturalRuneDashLate") ? 0.04f : 0.28f;
                // Submission needs a telegraph still running and inside the threshold, and only
                // the first qualifying frame per plan passes the Add. A warning first seen already
                // inside the threshold submits on that same frame.
                if (remaining <= 0f || remaining > threshold || !runeDashSubmissions.Add(identity)) continue;
                // The horizontal vector from the boss to the player; dropping y keeps the dash on
                // the ground plane.
                Vector3 awayFromTelegraphedOrigin = game.Player.transform.position - enemy.transform.position;
                awayFromTelegraphedOrigin.y = 0f;
                // Crossing up with the vector (x, 0, z) gives (z, 0, -x), a sideways lane. For
                // example, a player straight ahead along +z dashes along +x. If the player is
                // almost exactly on the boss, the fixed right direction avoids normalising a
                // near-zero vector.
                Vector3 laneDirection = awayFromTelegraphedOrigin.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, awayFromTelegraphedOrigin).normalized : Vector3.right;
                // The 3D lane maps to the 2D move input as (x, z).
                var move = new Vector2(laneDirection.x, laneDirection.z);
                game.Player.SetVirtualMove(move);
                // The move is set before the dash is queued, so the queued dash can use this
                // direction.
                game.Player.QueueVirtualDash();
                if (DevelopmentRuneDashDecisionRequested) game.Player.DevelopmentRecordRuneDashDecision("submission-queue-state");
                DevelopmentRecordRuneDash("input-submitted", game.Player, $"remaining={remaining:R} threshold={threshold:R} move={move:F6} late={HasRuneDashFlag("-ascentNaturalRuneDashLate")} acceptedNotAssumed=True submissionAfterOrdinaryUpdate=True");
                // Both capture markers are read by the end-of-frame coroutine: one screenshot when
                // this frame ends, one on the next recorded travel frame.
                runeDashCaptureSubmissionFrame = Time.frameCount;
                runeDashCapturePending = true;
                // Only one plan is handled per call, even if several bosses qualify on the same
                // frame.
                break;
            }
        }
        /// <summary>
        /// Runs until finished, sampling after rendering so screenshots and log lines reflect the
        /// frame's final state.
        /// </summary>
        private IEnumerator ObserveNaturalRuneDashEndOfFrame()
        {
            // One wait instance is reused on every pass of the loop.
            var endOfFrame = new WaitForEndOfFrame();
            while (!finished)
            {
                yield return endOfFrame;
                // Nothing is logged or captured while the window is closed or there is no player.
                if (!DevelopmentRuneDashWindow || game?.Player == null) continue;
                DevelopmentRecordRuneDash("frame-end", game.Player);
                // Matches the frame recorded by DevelopmentCaptureRuneGroundContact.
                if (Time.frameCount == runeGroundCaptureFrame)
                    Capture($"rune-ground-contact-frame{Time.frameCount}");
                // A readability check runs on the first sample of each window and whenever the
                // queued state flips after that.
                bool queued = game.Player.IsDashQueued;
                if (!runeDashAbilitySeen || queued != runeDashAbilityQueued)
                {
                    // The label evidence keeps its default text only when the runtime UI cannot be
                    // found; otherwise the readout check overwrites it through the out parameter.
                    var runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
                    string labelEvidence = "runtime UI missing";
                    // The short-circuit skips the readout check when the UI is absent, which
                    // counts as a failure below.
                    bool readabilityReady = runtimeUi != null && runtimeUi.DevelopmentDashAbilityReadoutReady(out labelEvidence);
                    runeDashAbilityChecks++;
                    if (!readabilityReady) runeDashAbilityFailures++;
                    // A dash counts as queued by an attack when it is buffered but the player
                    // cannot currently cancel the attack into it.
                    DevelopmentRecordRuneDash("ability-queue-frame-end", game.Player, $"queuedByAttack={queued && !game.Player.CanDashCancelAttack} buffered={queued} ready={readabilityReady} {labelEvidence}");
                    // Screenshots are taken only on real changes, not on the first sample that
                    // sets the baseline.
                    if (runeDashAbilitySeen) Capture($"rune-dash-queue-{queued}-frame{Time.frameCount}");
                    runeDashAbilitySeen = true;
                    runeDashAbilityQueued = queued;
                }
                // Captures the end of the frame on which DriveNaturalRuneDash submitted input.
                if (Time.frameCount == runeDashCaptureSubmissionFrame) Capture($"rune-dash-input-frame{Time.frameCount}");
                // Needs both the pending flag and a match with the last travel frame, so one
                // travel screenshot follows each submission.
                if (runeDashCapturePending && Time.frameCount == runeDashLastTravelFrame)
                {
                    runeDashCapturePending = false;
                    Capture($"rune-dash-travel-frame{Time.frameCount}");
                }
            }
        }

        /// <summary>
        /// Shaped like Unity's log callback. Errors, exceptions and failed asserts each add one to
        /// the room-entry error count; logs and warnings add nothing.
        /// </summary>
        private void CountRoomEntryRuntimeError(string message, string stack, LogType type)
        {
            if (type is LogType.Error or LogType.Exception or LogType.Assert) roomEntryRuntimeErrors++;
        }
        /// <summary>
        /// Checks run in a fixed order: visible wins even when stale, then stale, then merged plus
        /// overflow, merged, overflow, and finally unexplained when the label is hidden with no
        /// recorded reason.
        /// </summary>
        private static CompanionHiddenKind HiddenKind(AscentWorldUi.DevelopmentCompanionPlacement sample) => sample.Visible ? CompanionHiddenKind.Visible : !sample.DecisionFresh ? CompanionHiddenKind.Stale : sample.DecisionMerged && sample.DecisionOverflow ? CompanionHiddenKind.MergedOverflow : sample.DecisionMerged ? CompanionHiddenKind.Merged : sample.DecisionOverflow ? CompanionHiddenKind.Overflow : CompanionHiddenKind.Unexplained;
        /// <summary>
        /// A witness proves a merge only for a hidden, fresh, merged sample. It must come from the
        /// same frame and actor, with nonzero IDs, visible, and a matching mesh built no later than
        /// this frame. Its status must appear in both copies, and its rendered text must equal the
        /// translation of its copy. The witness slot only has to be nonzero and is not compared
        /// with the sample's slot.
        /// </summary>
        private static bool HiddenMergeWitnessValid(AscentWorldUi.DevelopmentCompanionPlacement sample, ProtectedCharacterLocatorHud.DevelopmentStatusMergeWitness witness, int frame) => !sample.Visible && sample.DecisionFresh && sample.DecisionMerged && sample.Actor != 0 && sample.Slot != 0 && witness.Frame == frame && witness.Actor == sample.Actor && witness.Slot != 0 && witness.Badge != 0 && witness.Label != 0 && witness.Visible && witness.MeshMatches && witness.MeshFrame >= 0 && witness.MeshFrame <= frame && !string.IsNullOrEmpty(witness.Status) && !string.IsNullOrEmpty(witness.Copy) && sample.Copy != null && sample.Copy.Contains(witness.Status) && witness.Copy.Contains(witness.Status) && witness.RenderedCopy == GameLocalization.TranslateUi(witness.Copy);
        /// <summary>
        /// Exercises the hidden-companion classifier and the merge witness check with synthetic metadata.
        /// A hidden, fresh, merged placement and a complete current-frame witness with the exact rendered copy are required for Merged.
        /// </summary>
        public static int DevelopmentCompanionHiddenObservationChecks()
        {
            // Counts completed checks, so a full pass returns 21: one classifier base case, one
            // valid witness, five classifier steps, eleven witness mutations and three invalid
            // samples.
            int checks = 0;
            // Any failed condition throws at once, so the count is returned only when every check
            // passed.
            void Check(bool condition)
            {
                checks++;
                if (!condition) throw new InvalidOperationException("Companion hidden observation control failed.");
            }
            Check(HiddenKind(new AscentWorldUi.DevelopmentCompanionPlacement { Actor = 11, Slot = 12, DecisionFresh = true, DecisionMerged = true, Copy = "브람 · 방어 중" }) == CompanionHiddenKind.Merged);
            // A witness built to satisfy every condition at frame 20; its mesh frame of 19 shows
            // that an earlier mesh frame is accepted.
            var proof = new ProtectedCharacterLocatorHud.DevelopmentStatusMergeWitness { Frame = 20, Actor = 11, Slot = 21, Badge = 22, Label = 23, Visible = true, MeshMatches = true, MeshFrame = 19, Status = "방어 중", Copy = "브람 · 방어 중", RenderedCopy = GameLocalization.TranslateUi("브람 · 방어 중") };
            var sample = new AscentWorldUi.DevelopmentCompanionPlacement { Actor = 11, Slot = 12, DecisionFresh = true, DecisionMerged = true, Copy = "브람 · 방어 중" };
            Check(HiddenMergeWitnessValid(sample, proof, 20));
            // Walks the classifier order one flag at a time: adding overflow, then clearing
            // merged, overflow and freshness in turn, then setting visible.
            var kind = sample;
            kind.DecisionOverflow = true;
            Check(HiddenKind(kind) == CompanionHiddenKind.MergedOverflow);
            kind.DecisionMerged = false;
            Check(HiddenKind(kind) == CompanionHiddenKind.Overflow);
            kind.DecisionOverflow = false;
            Check(HiddenKind(kind) == CompanionHiddenKind.Unexplained);
            kind.DecisionFresh = false;
            Check(HiddenKind(kind) == CompanionHiddenKind.Stale);
            kind.Visible = true;
            Check(HiddenKind(kind) == CompanionHiddenKind.Visible);
            // Each pass breaks exactly one witness condition and expects the witness to be
            // rejected. For example, lowering the frame gives 19, not 20, and adding 2 to the mesh
            // frame gives 21, later than frame 20.
            foreach (string mutation in new[] { "frame", "actor", "slot", "badge", "label", "visible", "mesh", "meshFrame", "status", "copy", "rendered" })
            {
                var mutated = proof;
                switch (mutation)
                {
                    case "frame": mutated.Frame--; break;
                    case "actor": mutated.Actor++; break;
                    case "slot": mutated.Slot = 0; break;
                    case "badge": mutated.Badge = 0; break;
                    case "label": mutated.Label = 0; break;
                    case "visible": mutated.Visible = false; break;
                    case "mesh": mutated.MeshMatches = false; break;
                    case "meshFrame": mutated.MeshFrame += 2; break;
                    case "status": mutated.Status = "다른 상태"; break;
                    case "copy": mutated.Copy = "브람"; break;
                    default: mutated.RenderedCopy = "stale"; break;
                }
                Check(!HiddenMergeWitnessValid(sample, mutated, 20));
            }
            // With the witness intact, a sample that is visible, stale or not merged must still be
            // rejected, so the sample-side conditions are tested on their own.
            sample = new AscentWorldUi.DevelopmentCompanionPlacement { Actor = 11, Slot = 12, DecisionFresh = true, DecisionMerged = true, Visible = true, Copy = "브람 · 방어 중" };
            Check(!HiddenMergeWitnessValid(sample, proof, 20));
            sample = new AscentWorldUi.DevelopmentCompanionPlacement { Actor = 11, Slot = 12, DecisionFresh = false, DecisionMerged = true, Copy = "브람 · 방어 중" };
            Check(!HiddenMergeWitnessValid(sample, proof, 20));
            sample = new AscentWorldUi.DevelopmentCompanionPlacement { Actor = 11, Slot = 12, DecisionFresh = true, DecisionMerged = false, Copy = "브람 · 방어 중" };
            Check(!HiddenMergeWitnessValid(sample, proof, 20));
            Debug.Log($"[CompanionHiddenObservationControls] checks={checks} passed=True syntheticMetadata=True actualCombat=False rawHiddenPreserved=True");
            return checks;
        }
        /// <summary>
        /// Pairs are compared only across adjacent frames with the same room, screen, actor, slot,
        /// camera, label size and copy, and with both labels visible. Other pairs are not treated
        /// as steps.
        /// </summary>
        private static bool ComparableCompanionPlacements(CompanionPlacementFrame before, CompanionPlacementFrame after) => after.Frame == before.Frame + 1 && after.Room == before.Room && after.Screen == before.Screen && after.Sample.Actor == before.Sample.Actor && after.Sample.Slot == before.Sample.Slot && after.Sample.Camera == before.Sample.Camera && after.Sample.Visible && before.Sample.Visible && after.Sample.Size == before.Sample.Size && after.Sample.Copy == before.Sample.Copy;
        /// <summary>
        /// Measures how far the label moved relative to its own projected anchor, ignoring shared
        /// motion. For example, position (100,50) over anchor (90,40), then (120,50) over (110,40),
        /// is a step of 0.
        /// </summary>
        private static float CompanionOffsetStep(AscentWorldUi.DevelopmentCompanionPlacement before, AscentWorldUi.DevelopmentCompanionPlacement after) => Vector2.Distance(before.Position - before.Projected, after.Position - after.Projected);
        /// <summary>
        /// Builds a log detail string of layout values for a retained decision, comparing the
        /// nominal lane formula, clamp correction and decision context before and after.
        /// </summary>
        private static string CompanionRetainedWitness(AscentWorldUi.DevelopmentCompanionPlacement before, AscentWorldUi.DevelopmentCompanionPlacement after) => $" nominalBefore={before.LayoutNominalPosition} nominalAfter={after.LayoutNominalPosition} laneFormulaBefore={before.LayoutLanePosition} laneFormulaAfter={after.LayoutLanePosition} clampBefore={CompanionClampCorrection(before)} clampAfter={CompanionClampCorrection(after)} clampDeltaPixels={Vector2.Distance(CompanionClampCorrection(before), CompanionClampCorrection(after)):F3} nominalOffsetStepPixels={Vector2.Distance(before.LayoutNominalPosition - before.LayoutProjected, after.LayoutNominalPosition - after.LayoutProjected):F3} laneFormulaErrorBeforePixels={Vector2.Distance(before.LayoutPosition, before.LayoutLanePosition):F3} laneFormulaErrorAfterPixels={Vector2.Distance(after.LayoutPosition, after.LayoutLanePosition):F3} sizeBefore={before.LayoutSize} sizeAfter={after.LayoutSize} boundsBefore={before.LayoutBounds} boundsAfter={after.LayoutBounds} scaleBefore={before.LayoutScale:F3} scaleAfter={after.LayoutScale:F3} sameDecisionContext={ComparableCompanionDecisions(before, after)} horizontalBefore={before.LayoutHorizontal:F3} horizontalAfter={after.LayoutHorizontal:F3} verticalBefore={before.LayoutVertical:F3} verticalAfter={after.LayoutVertical:F3} copyBefore=[{before.Copy}] language={GameLocalization.Code(GameLocalization.Current)} screen={Screen.width}x{Screen.height} observationOnly=True productionFormulaUnchanged=True";
        /// <summary>
        /// The shift that clamping applied, taken as lane position minus nominal position; zero
        /// means the nominal spot was used unchanged.
        /// </summary>
        private static Vector2 CompanionClampCorrection(AscentWorldUi.DevelopmentCompanionPlacement sample) => sample.LayoutLanePosition - sample.LayoutNominalPosition;
        /// <summary>
        /// Decisions are comparable only when both are fresh and the bounds, safe area, pixel rect
        /// and scale are exactly equal, with no tolerance.
        /// </summary>
        private static bool ComparableCompanionDecisions(AscentWorldUi.DevelopmentCompanionPlacement before, AscentWorldUi.DevelopmentCompanionPlacement after) => before.DecisionFresh && after.DecisionFresh && before.LayoutBounds == after.LayoutBounds && before.LayoutSafe == after.LayoutSafe && before.LayoutPixelRect == after.LayoutPixelRect && before.LayoutScale == after.LayoutScale;
        /// <summary>
        /// Leader fields appear only when the later sample has a fresh leader decision; the
        /// origin-release and side details are always appended after them.
        /// </summary>
        private static string CompanionDecisionDetails(AscentWorldUi.DevelopmentCompanionPlacement before, AscentWorldUi.DevelopmentCompanionPlacement after) => $" decisionFresh={after.DecisionFresh} historyBreak={after.HistoryBreak} previousHistoryFrame={after.PreviousFrame} previousHistoryLane={after.PreviousLane} retained={after.DecisionRetained} columnBefore={before.DecisionColumn} laneBefore={before.DecisionLane} columnAfter={after.DecisionColumn} laneAfter={after.DecisionLane} originBlocks={after.OriginBlocks} preferredChecked={after.PreferredChecked} preferredBlocks={after.PreferredBlocks} nearest={after.DecisionNearest} nearestDistance={after.NearestDistance:F3} legacyDistance={after.LegacyDistance:F3} merged={after.DecisionMerged} overflow={after.DecisionOverflow} layoutProjectedBefore={before.LayoutProjected} layoutProjectedAfter={after.LayoutProjected} layoutPositionBefore={before.LayoutPosition} layoutPositionAfter={after.LayoutPosition}" + (after.LeaderFresh ? $" leaderFresh=True leaderVisibleBefore={before.LeaderVisible} leaderStateBefore={before.LeaderState} leaderBlocksBefore={before.LeaderBlocks} targetReservationBefore=[{before.LeaderTargetReservation}] healthBarReservationBefore=[{before.LeaderHealthBarReservation}] leaderVisibleAfter={after.LeaderVisible} leaderStateAfter={after.LeaderState} leaderBlocksAfter={after.LeaderBlocks} leaderClearanceChecked={after.LeaderClearanceChecked} leaderClassifierMatched={after.LeaderClassifierMatched} leaderOriginCanvas={after.LeaderOrigin} leaderEndCanvas={after.LeaderEnd} leaderBoundsCanvas={after.LeaderBounds} targetReservationAfter=[{after.LeaderTargetReservation}] healthBarReservationAfter=[{after.LeaderHealthBarReservation}] copy=[{after.Copy}]" : " leaderFresh=False") + OriginReleasedDetails(after);
        /// <summary>
        /// Chains into SideDetails, so one call yields both the origin-release and side fields.
        /// </summary>
        private static string OriginReleasedDetails(AscentWorldUi.DevelopmentCompanionPlacement sample) => $" originReleasedLaneChecked={sample.OriginReleasedLaneChecked} originReleasedLaneClear={sample.OriginReleasedLaneClear} originTravelCanvasUnits={sample.OriginTravel:F3} originReleasedLaneBlocks={sample.OriginReleasedLaneBlocks} originReleasedLaneScreenPosition={sample.OriginReleasedLanePosition} originHandoff={sample.OriginHandoff}" + SideDetails(sample);
        private static string SideDetails(AscentWorldUi.DevelopmentCompanionPlacement sample) => $" sideChecked={sample.SideChecked} sideSelected={sample.SideSelected} horizontalCanvas={sample.LayoutHorizontal:F3} previousHorizontalCanvas={sample.PreviousHorizontal:F3} verticalDistanceCanvas={sample.VerticalDistance:F3} verticalScreenPosition={sample.VerticalPosition} sideBlocks={sample.SideBlocks} fineApplied={sample.FineApplied} verticalOffsetCanvas={sample.LayoutVertical:F3} previousVerticalOffsetCanvas={sample.PreviousVertical:F3}";
        /// <summary>
        /// A fresh sample is checked against several rules. The vertical offset must be zero or at
        /// most half of (label height + 8); for a height of 40 the limit is 24. A retained decision
        /// keeps its previous offset. An applied fine offset must have been checked and closer, and
        /// lie within 0.05 of the fine position. A checked sample must be a nearest, unblocked
        /// column-0 choice with finite values. Its applied or baseline distance must equal the
        /// nearest distance exactly, and a candidate that is not closer must equal the baseline. An
        /// unchecked sample can be neither closer nor applied.
        /// </summary>
        private static bool FineObservationValid(AscentWorldUi.DevelopmentCompanionPlacement sample) => sample.DecisionFresh && float.IsFinite(sample.LayoutVertical) && (sample.LayoutVertical == 0f || float.IsFinite(sample.LayoutSize.y) && sample.LayoutSize.y > 0f && Mathf.Abs(sample.LayoutVertical) <= (sample.LayoutSize.y + 8f) * 0.5f) && (!sample.DecisionRetained || sample.LayoutVertical == sample.PreviousVertical) && (!sample.FineApplied || sample.FineChecked && sample.FineCloser && sample.LayoutVertical != 0f && Vector2.Distance(sample.LayoutPosition, sample.FinePosition) < 0.05f) && (sample.FineChecked ? sample.DecisionNearest && !sample.DecisionRetained && !sample.OriginHandoff && sample.HistoryBreak == default && sample.DecisionColumn == 0 && float.IsFinite(sample.FineDistance) && float.IsFinite(sample.FineBaselineDistance) && float.IsFinite(sample.FinePosition.x) && float.IsFinite(sample.FinePosition.y) && sample.FineBlocks == AscentWorldUi.CompanionCandidateBlocks.None && sample.FineDistance >= 0f && (sample.FineApplied ? sample.FineDistance : sample.FineBaselineDistance) == sample.NearestDistance && (sample.FineCloser ? sample.FineDistance < sample.FineBaselineDistance : sample.FineDistance == sample.FineBaselineDistance) : !sample.FineCloser && !sample.FineApplied);
    }
}
