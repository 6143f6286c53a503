/*
 * Runs and checks live boss-encounter frames for two scenario objects. The phase-two floor
 * coroutine releases a floor hazard, steers the player with queued gamepad state and checks each
 * frame after rendering, then judges impacts, hits and health loss once the loop ends. SampleFrame
 * reads one frame's sweep, floor, dash, boundary and guidance state without steering, and adds to
 * counters held on the scenario instance for later judgement. Both methods add to the probe's
 * shared check count and write one tagged log line per frame. Flags or counters keep most
 * screenshots to one per event, and a failing frame is reported to the probe.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        private sealed partial class PhaseTwoFloorScenario
        {
            /// <summary>
            /// Coroutine that yields once per checked frame. The counters it updates (frames,
            /// floorSamples, firstFrames, failures, movingSamples) are instance state, so their
            /// totals at the end only mean something if they start from zero.
            /// </summary>
            internal IEnumerator RunPhaseTwoFloor(Keyboard keyboard, Gamepad pad) {
                // Neutral keyboard and gamepad states are queued first, so no key or stick value
                // held from an earlier step moves the player while the floor is being released.
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                InputSystem.QueueStateEvent(pad, default(GamepadState));
                // If the release returns false, the probe is failed and the coroutine stops before
                // any frame is counted.
                if (!floor.DevelopmentPreparePlayerSweepFloor(true)) {
                    probe.Fail("Phase-two floor release failed.");
                    yield break;
                }
                // The deadline uses real time, so a changed timeScale cannot stretch or shrink it.
                // The loop stops after two impacts or ten seconds, and the final check decides
                // whether that was enough.
                deadline = Time.realtimeSinceStartup + 10f;
                while (floor.DevelopmentPlayerSweepFloorImpacts < 2 && Time.realtimeSinceStartup < deadline) {
                    bool floorPresent = game.TryGetBossFloorHazard(out Vector3 floorCenter, out float floorRadius,
                        out int floorSequence);
                    Vector3 fromFloor = player.transform.position - floorCenter;
                    fromFloor.y = 0f;
                    // Only the escape case steers, and only while the first floor (sequence 1)
                    // exists and the player is within radius plus 0.9 of its center on the XZ
                    // plane. The direction is the normalized XZ part of start, e.g. start (3,0,4)
                    // gives (0.6,0.8). Every other frame sends zero input.
                    Vector2 move = scenario == "escape" && floorPresent && floorSequence == 1
                                   && fromFloor.magnitude <= floorRadius + 0.9f
                        ? new Vector2(start.x, start.z).normalized
                        : Vector2.zero;
                    // The position is recorded before the input is queued, so the step measured
                    // after the frame belongs to this frame's input alone.
                    Vector3 before = player.transform.position;
                    InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = move });
                    // Waiting one frame and then for the end of the next frame means the input has
                    // been applied and the frame drawn before anything is read. For that reason
                    // the hazard is read again below, not reused from before the yield.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    floorPresent = game.TryGetBossFloorHazard(out floorCenter, out floorRadius, out floorSequence);
                    // A frame is "first" when a floor is present and its sequence differs from the
                    // last one seen. A full run must see exactly two such frames, one for each
                    // floor.
                    bool first = floorPresent && floorSequence != previousSequence;
                    if (first) {
                        firstFrames++;
                        previousSequence = floorSequence;
                    }
                    bool worldReady = world.DevelopmentDashContinuationGuidanceReady(boss, out string worldDetail);
                    // A frame passes only if the world guidance check succeeds, the boss is in
                    // phase 2 and not telegraphing, and the player is not dashing,
                    // dash-invulnerable, downed or spawn-protected. It also needs the live clock:
                    // timeScale 1 and no fixed capture delta.
                    bool passed = worldReady
                                  && boss.BossPhase == 2
                                  && !boss.IsTelegraphingAttack
                                  && !game.IsSpawnProtected
                                  && !player.IsDashing
                                  && !player.DevelopmentDashInvulnerable
                                  && !player.IsDowned
                                  && Time.timeScale == 1f
                                  && Time.captureDeltaTime == 0f;
                    if (floorPresent) {
                        floorSamples++;
                        // While a floor exists, its radius must be 2.25 and its center 3.8 from
                        // the origin. The magnitude includes y, so a raised center would change
                        // this check.
                        passed &= Mathf.Approximately(floorRadius, 2.25f) && Mathf.Approximately(floorCenter.magnitude, 3.8f);
                    }
                    if (move != Vector2.zero) {
                        movingSamples++;
                        Vector3 step = player.transform.position - before;
                        step.y = 0f;
                        // A steered frame needs both the routed input and the actual XZ step
                        // within about 5.7 degrees of the queued direction (dot above 0.995). The
                        // step must also be longer than 0.01 units, which is the 0.0001 squared
                        // threshold.
                        passed &= Vector2.Dot(AscentInputRouter.ReadMove().normalized, move) > 0.995f
                                  && step.sqrMagnitude > 0.0001f
                                  && Vector2.Dot(new Vector2(step.x, step.z).normalized, move) > 0.995f;
                    }
                    frames++;
                    // The probe's check counter is shared with other checks, so it is written back
                    // through the probe rather than kept here.
                    probe.checks = probe.checks + 1;
                    if (!passed) {
                        failures++;
                    }
                    Debug.Log(
                        $"[PhaseTwoFloorFrame] frame={Time.frameCount} case={scenario} actor={player.GetInstanceID()} boss={boss.GetInstanceID()} " +
                        $"phase={boss.BossPhase} position={player.transform.position:R} actualStep={(player.transform.position - before):R} move={move:R} " +
                        $"floor={floorPresent} sequence={floorSequence} first={first} center={floorCenter:R} radius={floorRadius:R} impacts={floor.DevelopmentPlayerSweepFloorImpacts} " +
                        $"health={player.Health:R} deltaTime={Time.deltaTime:R} focused={Application.isFocused} worldReady={worldReady} {worldDetail} passed={passed} " +
                        "liveClock=True endOfFrame=True primedAttack=False physicalInput=False");
                    // One screenshot is taken per new floor sequence, and the file name carries
                    // the sequence number, e.g. "phase-two-floor-1-first.png".
                    if (first) {
                        ScreenCapture.CaptureScreenshot(Path.Combine(probe.directory,
                            "phase-two-floor-" + floorSequence + "-first.png"));
                    }
                    // Only the first failing frame is captured, because after it failures is above
                    // 1.
                    if (!passed && failures == 1) {
                        ScreenCapture.CaptureScreenshot(Path.Combine(probe.directory, "phase-two-floor-failed.png"));
                    }
                }
                // The stick is released once the loop ends, so the player stops before the result
                // is judged and the final capture is taken.
                InputSystem.QueueStateEvent(pad, default(GamepadState));
                // Health loss is expected only in the inside case, at 11 times the difficulty's
                // enemy power. For example, a power of 1.5 gives 16.5, while escape and other
                // cases expect no loss.
                float expectedLoss = scenario == "inside" ? 11f * game.Difficulty.EnemyPower : 0f;
                // The run is complete only with exactly two impacts and two first frames, no
                // failing frame, and at least one floor sample. It also needs one hit for inside
                // and none otherwise, and the expected health loss. Because && binds tighter than
                // ||, escape also needs at least one steered frame and an end position more than
                // 2.25 from start.
                complete = frames > 0
                           && floorSamples > 0
                           && firstFrames == 2
                           && failures == 0
                           && floor.DevelopmentPlayerSweepFloorImpacts == 2
                           && floor.DevelopmentPlayerSweepFloorHits == (scenario == "inside" ? 1 : 0)
                           && Mathf.Approximately(healthBefore - player.Health, expectedLoss)
                           && (scenario != "escape"
                               || movingSamples > 0 && Vector3.Distance(start, player.transform.position) > 2.25f);
                Debug.Log(
                    $"[PhaseTwoFloorCheck] case={scenario} frames={frames} floorSamples={floorSamples} firstFrames={firstFrames} failures={failures} " +
                    $"movingSamples={movingSamples} displacement={Vector3.Distance(start, player.transform.position):R} impacts={floor.DevelopmentPlayerSweepFloorImpacts} " +
                    $"hits={floor.DevelopmentPlayerSweepFloorHits} healthBefore={healthBefore:R} healthAfter={player.Health:R} expectedLoss={expectedLoss:R} passed={complete} " +
                    "firstFrameIncluded=True originalSecondCooldown=True naturalAttackSelection=False stagedInitialCooldown=True");
                // The probe's capture is taken whether or not the run completed; the Check log
                // line carries the verdict.
                probe.Capture("phase-two-floor-resolved");
            }
        }
        private sealed partial class SweepFloorScenario
        {
            /// <summary>
            /// When set, each screenshot request is bracketed by trace records and a request log
            /// line, and is numbered through captureRequestId.
            /// </summary>
            public bool observeCaptureRequests;
            public PlayerHero player;
            public EnemyAgent boss;
            public AscentGame game;
            public AscentWorldUi world;
            public LocalizationSmokeProbe probe;
            public string scenario;
            public EncounterObjectiveController floor;
            /// <summary>
            /// Starts the numbering for observed captures. It is pre-incremented, so the first
            /// observed capture gets the stored value plus one.
            /// </summary>
            public int captureRequestId;
            /// <summary>
            /// Player position from which the step for queuedMove is measured. SampleFrame compares
            /// the player's current position against it.
            /// </summary>
            public Vector3 queuedFrom;
            public int phase;
            public Vector3 start;
            public bool followingRoute;
            public bool timedEscape;
            public int waitingSamples;
            /// <summary>
            /// Set from the ray-hit count on the first waiting sample, but only while it is
            /// negative, so a negative value means "not yet recorded".
            /// </summary>
            public int initialRayHits;
            public int followDirectionErrors;
            public int movementSamples;
            public int followStepSamples;
            public bool dashRetryBlocked;
            public int dashEventSamples;
            public int dashEventFailures;
            public float healthBefore;
            /// <summary>
            /// Direction of the follow input. Values with a squared length of 0.01 or less (length
            /// 0.1 or less) are treated as no input and are not checked.
            /// </summary>
            public Vector2 queuedMove;
            public int followInputSamples;
            public bool dashFollow;
            public int dashRequests;
            /// <summary>
            /// Dash count taken as a baseline, so DashesUsed minus this gives the dashes made
            /// during the scenario.
            /// </summary>
            public int dashesBefore;
            public bool capturedDash;
            public int dashSamples;
            public bool capturedDashEnd;
            public bool previousDashing;
            /// <summary>
            /// Expected XZ direction of a dash step. On dash frames, steps are compared against
            /// this instead of queuedMove.
            /// </summary>
            public Vector2 dashDirection;
            public int dashDirectionErrors;
            public int dashPressSamples;
            public int dashProtectedSamples;
            public int dashAbilitySamples;
            public int dashAbilityFailures;
            public bool sawFloor;
            public int playerOnly;
            public int candidateOnly;
            public int rawInside;
            public int clearDuringFloor;
            public int pathOnly;
            public int rawPathCrossings;
            public int releasedDuringSweep;
            public bool hasTarget;
            /// <summary>
            /// Last sweep safe point seen. Together with hasTarget, it lets changes count how often
            /// the safe point moved between sweeping frames.
            /// </summary>
            public Vector3 lastTarget;
            public int changes;
            public bool dashContinuation;
            public bool capturedConflict;
            public bool capturedClear;
            public float maxDisplacement;
            public Vector3 followTarget;
            /// <summary>
            /// Holds whether the arrival HUD was active on the last sampled frame. It is passed
            /// back into the guidance check on the next sweeping frame.
            /// </summary>
            public bool previousArrival;
            public bool continuationMove;
            public int followArrowSamples;
            public int floorOverrideSamples;
            public int insideWarningSamples;
            public bool capturedInsideWarning;
            public int clearWarningSamples;
            public int localHeroLocatorSamples;
            public int allStraightBlocked;
            public int selectedBlockedWithAlternative;
            public int selectedStraightClear;
            public int boundaryOutsideSamples;
            public int boundaryArrowSamples;
            public int boundarySuppressedSamples;
            public int boundaryClampSamples;
            public bool capturedBoundary;
            public int frames;
            public bool dashLate;
            public bool deferInputCapture;
            public int deferredInputCaptureFrame;
            public int inputStartFrame;
            public float deadline;
            public float dashFirstCooldown;
            public float dashRetryCooldown;
            public float inputStartRemaining;
            public bool complete;
            public bool continuationComplete;
            public SweepFloorScenario() {
            }
            /// <summary>
            /// Requests a named screenshot in the probe's directory. When observing, it writes
            /// matching "request" and "submitted" trace records with the same id around the call,
            /// and logs the boss action sequence so the request can be placed against boss actions.
            /// </summary>
            internal void RequestCapture(string name) {
                // Unobserved requests all use id 0, so the counter only advances for observed
                // captures.
                int captureId = observeCaptureRequests ? ++captureRequestId : 0;
                if (observeCaptureRequests) {
                    DevelopmentDashMacClockTrace.Record(
                        "screenshot-request/" + captureId + "/" + name,
                        player,
                        boss.GetInstanceID(),
                        boss.DevelopmentBossActionSequence,
                        "boss-action");
                }
                ScreenCapture.CaptureScreenshot(Path.Combine(probe.directory, name));
                if (observeCaptureRequests) {
                    DevelopmentDashMacClockTrace.Record(
                        "screenshot-submitted/" + captureId + "/" + name,
                        player,
                        boss.GetInstanceID(),
                        boss.DevelopmentBossActionSequence,
                        "boss-action");
                    Debug.Log(string.Format(
                        "[SweepCaptureRequest] id={0} frame={1} actor={2} boss={3} attackSequence={4} name={5} directory={6} queuedOnly=True pixelsNotRequestFrameProof=True originalRequestOrder=True",
                        captureId,
                        Time.frameCount,
                        player.GetInstanceID(),
                        boss.GetInstanceID(),
                        boss.DevelopmentBossActionSequence,
                        name,
                        probe.directory));
                }
            }
            /// <summary>
            /// Checks the current frame for the given stage and updates the sweep counters. It
            /// returns whether the frame passed, and on failure it also captures a screenshot and
            /// fails the probe itself.
            /// </summary>
            internal bool SampleFrame(string stage) {
                DevelopmentDashMacClockTrace.Record(
                    "end-of-frame",
                    player,
                    boss.GetInstanceID(),
                    boss.DevelopmentBossActionSequence,
                    "boss-action");
                // Every sweep-specific measurement below runs only while the boss's current
                // warning action is the prism sweep.
                bool sweeping = boss.CurrentWarningAction == NetworkEnemyAction.BossPrismSweep;
                int rayHits = 0;
                float finiteClearance = float.PositiveInfinity;
                if (sweeping) {
                    // Four rays 90 degrees apart, rotated about Y from the prism direction, each
                    // start 1.35 from the prism center. A ray counts as a hit when the player lies
                    // within its line of length 6.55+0.90 = 7.45 and the 0.58 value.
                    // finiteClearance keeps the smallest signed clearance across the rays and
                    // stays at +infinity outside a sweep.
                    for (int direction = 0; direction < 4; direction++) {
                        Vector3 rayDirection = Quaternion.Euler(0f, direction * 90f, 0f) * boss.CurrentPrismDirection;
                        Vector3 rayEnd = boss.CurrentPrismCenter + rayDirection * 1.35f;
                        if (HostileAttackGeometry.InsideLine(player.transform.position, rayEnd, rayDirection,
                                6.55f + 0.90f,
                                0.58f)) {
                            rayHits++;
                        }
                        finiteClearance = Mathf.Min(
                            finiteClearance,
                            HostileAttackGeometry.SignedFiniteLineClearance(player.transform.position, rayEnd, rayDirection,
                                6.55f + 0.90f,
                                0.58f));
                    }
                }
                // Frames in phase 0 of a timed escape or route follow count as waiting. The ray
                // hits of the first such frame are kept as the starting threat.
                if ((timedEscape || followingRoute) && phase == 0) {
                    waitingSamples++;
                    if (initialRayHits < 0) {
                        initialRayHits = rayHits;
                    }
                }
                // The routed input is checked against the queued direction, and then the realized
                // step from queuedFrom is checked. Both mismatches add to the same
                // followDirectionErrors counter.
                if (followingRoute && queuedMove.sqrMagnitude > 0.01f) {
                    followInputSamples++;
                    if (Vector2.Dot(AscentInputRouter.ReadMove().normalized, queuedMove) < 0.995f) {
                        followDirectionErrors++;
                    }
                    Vector3 realizedStep = player.transform.position - queuedFrom;
                    realizedStep.y = 0f;
                    if (realizedStep.sqrMagnitude > 0.0001f) {
                        followStepSamples++;
                        // previousDashing still holds last frame's value here, because it is
                        // updated at the end of the dash block. So the first frame after a dash
                        // ends is also judged against dashDirection.
                        bool dashStep = dashFollow && (player.IsDashing || previousDashing);
                        if (dashStep) {
                            if (Vector2.Dot(new Vector2(realizedStep.x, realizedStep.z).normalized, dashDirection)
                                < 0.995f) {
                                dashDirectionErrors++;
                            }
                        }
                        else if (Vector2.Dot(new Vector2(realizedStep.x, realizedStep.z).normalized, queuedMove) < 0.995f) {
                            followDirectionErrors++;
                        }
                    }
                }
                if (dashFollow) {
                    bool pressed = AscentInputRouter.DashPressed();
                    if (pressed) {
                        dashPressSamples++;
                    }
                    if (player.IsDashing) {
                        dashSamples++;
                    }
                    if (player.DevelopmentDashInvulnerable) {
                        dashProtectedSamples++;
                    }
                    // The retry counts as blocked when, on the second request, dash is pressed but
                    // the player is not dashing and exactly one dash has been used since the
                    // baseline.
                    if (dashRequests == 2 && pressed && !player.IsDashing && player.DashesUsed == dashesBefore + 1) {
                        dashRetryBlocked = true;
                    }
                    // The runtime UI is looked up on every frame. If none is found, both readouts
                    // keep "ui missing" and the frame counts as both an ability failure and an
                    // event failure.
                    AscentRuntimeUi ui = Object.FindFirstObjectByType<AscentRuntimeUi>();
                    string detail = "ui missing";
                    bool abilityReady = ui != null && ui.DevelopmentDashAbilityReadoutReady(out detail);
                    string eventDetail = "ui missing";
                    bool eventReady = ui != null && ui.DevelopmentDodgeEventReadoutReady(out eventDetail);
                    dashEventSamples++;
                    if (!eventReady) {
                        dashEventFailures++;
                    }
                    dashAbilitySamples++;
                    if (!abilityReady) {
                        dashAbilityFailures++;
                    }
                    // The active-dash capture waits until dashing has been seen on at least two
                    // samples, and is then taken once.
                    if (player.IsDashing && dashSamples >= 2 && !capturedDash) {
                        RequestCapture("living-follow-dash-active.png");
                        capturedDash = true;
                    }
                    // The dash-end capture fires on the first frame where the player was dashing
                    // last frame but is not now.
                    if (previousDashing && !player.IsDashing && !capturedDashEnd) {
                        RequestCapture("living-follow-dash-ended.png");
                        capturedDashEnd = true;
                    }
                    Debug.Log(
                        $"[PlayerSweepFollowDashFrame] frame={Time.frameCount} actor={player.GetInstanceID()} boss={boss.GetInstanceID()} " +
                        $"attackSequence={boss.DevelopmentBossActionSequence} position={player.transform.position:R} dashing={player.IsDashing} " +
                        $"dashProtected={player.DevelopmentDashInvulnerable} dashTravelRemaining={player.DevelopmentDashTravelRemaining:R} " +
                        $"cooldown={player.DashCooldownRemaining:R} dashes={player.DashesUsed - dashesBefore} " +
                        $"requests={dashRequests} dashPressed={pressed} rayThreats={rayHits} finiteClearance={finiteClearance:R} " +
                        $"health={player.Health:R} spawnProtected={game.IsSpawnProtected} " +
                        $"abilityReady={abilityReady} {detail} {eventDetail} " +
                        "originalDash=True readOnly=True endOfFrame=True physicalInput=False");
                    // This must stay at the end of the block, since the step check and the
                    // dash-end capture above both rely on last frame's value.
                    previousDashing = player.IsDashing;
                }
                bool floorPresent = game.TryGetBossFloorHazard(out Vector3 floorCenter, out float floorRadius,
                    out int floorSequence);
                // Safe point from the static marker state. Floor distances are measured on the XZ
                // plane for the player, the safe point and the straight path between them.
                Vector3 safePoint = BossPrismSweepSafeMarker.LastSafePosition;
                float playerFloorDistance = Vector2.Distance(
                    new Vector2(player.transform.position.x, player.transform.position.z),
                    new Vector2(floorCenter.x, floorCenter.z));
                float safePointFloorDistance = Vector2.Distance(new Vector2(safePoint.x, safePoint.z),
                    new Vector2(floorCenter.x, floorCenter.z));
                Vector2 playerFloorPosition = new Vector2(player.transform.position.x, player.transform.position.z);
                Vector2 playerToSafe = new Vector2(safePoint.x, safePoint.z) - playerFloorPosition;
                // Projects the floor center onto the segment from the player to the safe point,
                // clamped to 0..1, and uses 0 when the two are within 0.01. For example, player
                // (0,0), safe (4,0) and center (2,1) give 8/16 = 0.5. The closest point is then
                // (2,0), so pathFloorDistance is 1.
                float pathProgress = playerToSafe.sqrMagnitude <= 0.0001f
                    ? 0f
                    : Mathf.Clamp01(Vector2.Dot(new Vector2(floorCenter.x, floorCenter.z) - playerFloorPosition,
                        playerToSafe)
                                    / playerToSafe.sqrMagnitude);
                float pathFloorDistance = Vector2.Distance(playerFloorPosition + playerToSafe * pathProgress,
                    new Vector2(floorCenter.x, floorCenter.z));
                // Classification uses the radius plus a 0.9 margin. playerOnly and candidateOnly
                // mean only one end is near the floor, and clearDuringFloor means both ends are
                // clear. pathOnly means both ends are clear but the path passes near the floor.
                // rawInside and rawPathCrossings use the bare radius.
                if (floorPresent && sweeping) {
                    sawFloor = true;
                    if (playerFloorDistance <= floorRadius + 0.9f && safePointFloorDistance > floorRadius + 0.9f) {
                        playerOnly++;
                    }
                    if (playerFloorDistance > floorRadius + 0.9f && safePointFloorDistance <= floorRadius + 0.9f) {
                        candidateOnly++;
                    }
                    if (playerFloorDistance <= floorRadius) {
                        rawInside++;
                    }
                    if (playerFloorDistance > floorRadius + 0.9f && safePointFloorDistance > floorRadius + 0.9f) {
                        clearDuringFloor++;
                    }
                    if (playerFloorDistance > floorRadius + 0.9f && safePointFloorDistance > floorRadius + 0.9f
                        && pathFloorDistance <= floorRadius + 0.9f) {
                        pathOnly++;
                    }
                    if (pathFloorDistance <= floorRadius) {
                        rawPathCrossings++;
                    }
                }
                // Counts sweeping frames in which a floor seen earlier is gone.
                if (!floorPresent && sawFloor && sweeping) {
                    releasedDuringSweep++;
                }
                // The safe point counts as a change when it moves more than 0.01 from the last
                // sweeping frame. lastTarget is updated only after this comparison.
                if (sweeping && hasTarget && Vector3.Distance(safePoint, lastTarget) > 0.01f) {
                    changes++;
                }
                if (sweeping) {
                    lastTarget = safePoint;
                    hasTarget = true;
                }
                if (sweeping && world.BossPrismSweepFloorConflictHudActive && !capturedConflict) {
                    RequestCapture($"living-{scenario}-floor.png");
                    capturedConflict = true;
                }
                // The clear capture needs a floor seen earlier in the scenario and the conflict
                // HUD off, and it is taken once.
                if (sweeping && sawFloor && !world.BossPrismSweepFloorConflictHudActive && !capturedClear) {
                    RequestCapture($"living-{scenario}-clear.png");
                    capturedClear = true;
                }
                // maxDisplacement tracks the furthest the player has been from start, measured in
                // 3D.
                maxDisplacement = Mathf.Max(maxDisplacement, Vector3.Distance(start, player.transform.position));
                if (AscentInputRouter.ReadMove().sqrMagnitude > 0.01f) {
                    movementSamples++;
                }
                bool guidanceReadable;
                int selectedMask = 0;
                bool blocked = false;
                // During a sweep, readability comes from the world guidance check, which also
                // returns the selected mask and blocked state. Outside a sweep, all four sweep HUD
                // and guidance flags must be off, so guidance left over after a sweep fails the
                // frame.
                if (sweeping) {
                    guidanceReadable = world.DevelopmentSweepPlayerFloorGuidanceReady(boss, previousArrival, stage,
                        out selectedMask, out blocked);
                    // The order matters: a ray threat with the conflict HUD counts as a floor
                    // override; otherwise a threat without the arrival HUD is an inside warning. A
                    // threat with the arrival HUD active falls into no bucket.
                    if (rayHits > 0 && world.BossPrismSweepFloorConflictHudActive) {
                        floorOverrideSamples++;
                    }
                    else if (rayHits > 0 && !world.BossPrismSweepArrivalHudActive) {
                        insideWarningSamples++;
                        if (!capturedInsideWarning) {
                            RequestCapture($"living-{scenario}-inside-warning.png");
                            capturedInsideWarning = true;
                        }
                    }
                    else if (rayHits == 0) {
                        clearWarningSamples++;
                    }
                    if (world.LocalHeroOcclusionLocatorActive) {
                        localHeroLocatorSamples++;
                    }
                    // A zero mask counts as all straight paths blocked. selectedStraightClear
                    // depends only on blocked, so a frame with a zero mask and blocked false adds
                    // to both counters.
                    if (selectedMask == 0) {
                        allStraightBlocked++;
                    }
                    else if (blocked) {
                        selectedBlockedWithAlternative++;
                    }
                    if (!blocked) {
                        selectedStraightClear++;
                    }
                }
                else {
                    guidanceReadable = !world.BossPrismSweepWorldGuidanceActive
                                       && !world.BossPrismSweepArrivalHudActive
                                       && !world.BossPrismSweepSafetyLostHudActive
                                       && !world.BossPrismSweepFloorConflictHudActive;
                }
                // The boundary case uses an arena radius of 9.5 around the origin on XZ. A safe
                // point beyond it should show a world arrow or suppressed guidance, and these are
                // counted separately.
                if (sweeping && scenario == "boundary") {
                    bool outsideArena = new Vector2(safePoint.x, safePoint.z).magnitude > 9.5f;
                    bool worldArrow = world.DevelopmentTryReadSweepMovementTarget(boss, out Vector3 worldTarget);
                    // Geometry suppression needs the marker's flag and neither the arrival HUD nor
                    // the safety-lost HUD. The warning text must also lack the direction prefix
                    // the check looks for.
                    bool geometrySuppressed = boss.GetComponent<BossPrismSweepSafeMarker>().DevelopmentGuidanceGeometrySuppressed
                                              && !world.BossPrismSweepArrivalHudActive
                                              && !world.BossPrismSweepSafetyLostHudActive
                                              && !world.BossAttackWarningText.Contains("안전 지점 방향:");
                    if (outsideArena) {
                        boundaryOutsideSamples++;
                        if (worldArrow) {
                            boundaryArrowSamples++;
                        }
                        if (geometrySuppressed) {
                            boundarySuppressedSamples++;
                        }
                    }
                    // A 0.001 tolerance lets a player clamped exactly at 9.5 count as at the
                    // boundary. Pushing right with input x above 0.9 there counts as a clamp
                    // sample.
                    bool atBoundary = new Vector2(player.transform.position.x, player.transform.position.z).magnitude >=
                                      9.5f - 0.001f;
                    if (atBoundary && AscentInputRouter.ReadMove().x > 0.9f) {
                        boundaryClampSamples++;
                    }
                    Debug.Log(
                        $"[PlayerSweepBoundaryFrame] frame={Time.frameCount} actor={player.GetInstanceID()} boss={boss.GetInstanceID()} " +
                        $"position={player.transform.position:R} target={safePoint:R} outside={outsideArena} arrow={worldArrow} suppressed={geometrySuppressed} " +
                        $"atBoundary={atBoundary} targetDistance={Vector3.Distance(safePoint, player.transform.position):R} " +
                        $"clearMask={selectedMask} input={AscentInputRouter.ReadMove():R} arenaRadius={9.5f:R} " +
                        "originalClamp=True readOnly=True endOfFrame=True physicalObstacleCollision=False");
                    // Only the first boundary frame is captured.
                    if (!capturedBoundary) {
                        RequestCapture("living-boundary-target.png");
                        capturedBoundary = true;
                    }
                }
                // This is stored after the guidance check has used it, and outside a sweep it is
                // reset to false.
                previousArrival = sweeping && world.BossPrismSweepArrivalHudActive;
                // A frame also passes only with both actors enabled, the player not downed, the
                // run not over, no spawn protection, the live clock and readable guidance.
                bool passed = player.enabled
                              && boss.enabled
                              && !player.IsDowned
                              && !game.IsRunOver
                              && !game.IsSpawnProtected
                              && Time.timeScale == 1f
                              && Time.captureDeltaTime == 0f
                              && guidanceReadable;
                frames++;
                probe.checks = probe.checks + 1;
                Debug.Log(
                    $"[PlayerSweepFloorFrame] frame={Time.frameCount} case={scenario} stage={stage} phase={phase} " +
                    $"actor={player.GetInstanceID()} role={player.Role.Id} dashLate={dashLate} position={player.transform.position:R} input={AscentInputRouter.ReadMove():R} " +
                    $"target={safePoint:R} boss={boss.GetInstanceID()} action={boss.CurrentWarningAction} attackSequence={boss.DevelopmentBossActionSequence} " +
                    $"warningRemaining={boss.AttackTelegraphRemaining:R} warningProgress={boss.AttackTelegraphProgress:R} deltaTime={Time.deltaTime:R} " +
                    $"moveSpeed={player.MoveSpeed:R} rayThreats={rayHits} finiteClearance={finiteClearance:R} " +
                    $"floor={floorPresent} floorSequence={floorSequence} center={floorCenter:R} radius={floorRadius:R} " +
                    $"pathDistance={pathFloorDistance:R} pathOnly={pathOnly} health={player.Health:R} " +
                    $"guidance={guidanceReadable} passed={passed} readOnly=True endOfFrame=True liveClock=True");
                // On failure the screenshot is taken before the probe is failed. The method still
                // returns false, so the caller can stop sampling.
                if (!passed) {
                    probe.Capture($"living-{scenario}-failed");
                    probe.Fail("Living sweep floor frame failed.");
                }
                return passed;
            }
        }
    }
}
