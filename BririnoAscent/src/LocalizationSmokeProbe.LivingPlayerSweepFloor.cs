/*
 * Runs one scripted living-player prism-sweep scenario as a coroutine: it primes the boss sweep,
 * releases the floor hazard, and then each frame queues synthetic keyboard and gamepad state
 * chosen by the scenario name and the fields timedEscape, followingRoute and dashFollow. After
 * every queued frame it yields past Update and to end of frame, then calls SampleFrame, which can
 * abort the run. Once the sweep warning and floor are resolved, or four real seconds pass, it
 * releases input and grades the counters and boss and floor tallies into complete. When
 * dashContinuation is set and that grade passed, a second loop watches for the next floor impact
 * for up to nine seconds, optionally steering the player away from it, and grades that into
 * continuationComplete. Shared fields such as phase, dashRequests and followTarget carry state
 * between frames, and most counters are only read here.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe:MonoBehaviour
    {
        private sealed partial class SweepFloorScenario
        {
        /// <summary>
        /// Input goes only through the two devices passed in; the player's position, clocks and
        /// health are only read. The coroutine ends early on a failed floor release or a failed
        /// sample, and then leaves complete unassigned.
        /// </summary>
        internal IEnumerator LivingPlayerSweepFloor(Keyboard keyboard,Gamepad pad)
        {
            // An empty keyboard state is queued first so that no key held by an earlier scenario
            // is still down on the first frame; a time of -1 stamps the event with the current
            // input time.
            InputSystem.QueueStateEvent(keyboard,new KeyboardState(),-1);
            boss.DevelopmentPrimeBossActionTimingProbe(
                NetworkEnemyAction.BossPrismSweep);
            // If the floor cannot be prepared, the scenario fails at once and nothing below runs.
            if(!floor.DevelopmentPreparePlayerSweepFloor(true)){probe.Fail("Living floor release failed.");yield break;}
            // Real time since startup is used, so the four-second budget is unaffected by
            // Time.timeScale.
            deadline=Time.realtimeSinceStartup+4f;
            // The loop keeps going while any goal is still open: the sweep warning is still
            // showing, no floor has been seen, a floor hazard is still active, a timed or follow
            // scenario has not reached phase 2, or a dash follow is still dashing or has made
            // fewer than two dash requests. The deadline always ends it.
            while((boss.CurrentWarningAction==NetworkEnemyAction.BossPrismSweep||
                !sawFloor||game.TryGetBossFloorHazard(out _,out _,out _)||
                (timedEscape||followingRoute)&&phase!=2||
                dashFollow&&(player.IsDashing||dashRequests<2))&&
                Time.realtimeSinceStartup<deadline)
            {
                // key, press and queuedMove are reset on every frame, so only what this frame's
                // branch sets gets queued; when nothing is set, keys are released and the stick is
                // centred.
                Key key=Key.None;
                bool press=false;
                queuedMove=Vector2.zero;
                // The boundary case holds D on every frame and does not use phase.
                if(scenario=="boundary") key=Key.D;
                else if(scenario=="entry")
                {
                    // Entry walks left with A until x reaches -2.4, then right with D until x
                    // reaches -0.6, then releases all keys in phase 2. The checks run in order, so
                    // phase 0 can advance only to 1 in a single frame.
                    if(phase==0&&player.transform.position.x<=-2.4f) phase=1;
                    if(phase==1&&player.transform.position.x>=-0.6f) phase=2;
                    if(phase==0) key=Key.A;
                    else if(phase==1) key=Key.D;
                }
                else if(scenario=="candidate")
                {
                    // The candidate case holds W until z reaches 4.4; phase 2 then releases the
                    // key for the rest of the loop.
                    if(player.transform.position.z>=4.4f) phase=2;
                    if(phase!=2) key=Key.W;
                }
                else if(timedEscape)
                {
                    // The timed escape waits idle until the sweep telegraph has at most 0.55 s
                    // left for "timely", or 0.04 s for other cases. For example, with 0.5 s
                    // remaining, "timely" starts now, while any other case keeps waiting.
                    if(phase==0&&boss.CurrentWarningAction==
                        NetworkEnemyAction.BossPrismSweep&&
                        boss.AttackTelegraphRemaining<=
                        (scenario=="timely"?0.55f:0.04f))
                    {
                        phase=1;
                        // The remaining time and frame at input start are kept, because coverage
                        // later requires them to be non-negative and within the same threshold.
                        inputStartRemaining=boss.AttackTelegraphRemaining;
                        inputStartFrame=Time.frameCount;
                        RequestCapture("living-"+scenario+"-input-start.png");
                        Debug.Log(
                            $"[PlayerSweepInputStart] "+
                            $"frame={inputStartFrame} case={scenario} "+
                            $"actor={player.GetInstanceID()} "+
                            $"position={player.transform.position:R} "+
                            $"remaining={inputStartRemaining:R} "+
                            $"attackSequence="+
                            $"{boss.DevelopmentBossActionSequence} "+
                            "queuedKey=W queuedBeforeNextUpdate=True "+
                            "clockAdvanced=False positionWritten=False");
                    }
                    // The escape counts as done once the player is 1.8 units further along z than
                    // the stored start position.
                    if(phase==1&&player.transform.position.z>=
                        start.z+1.8f) phase=2;
                    // W is held only in phase 1; phase 0 waits and phase 2 lets go.
                    if(phase==1) key=Key.W;
                }
                else if(followingRoute)
                {
                    // The arrow target is read from the world presentation. When no arrow is
                    // shown, followTarget keeps the last value it read, so the player keeps
                    // heading to the target it last saw.
                    bool displayed=world
                        .DevelopmentTryReadSweepMovementTarget(
                            boss,out Vector3 arrowTarget);
                    if(displayed)
                    {
                        followArrowSamples++;
                        followTarget=arrowTarget;
                    }
                    // Following starts when an arrow is shown and no floor hazard is active.
                    // "follow" without dashLate starts at once; every other follow variant also
                    // waits until the telegraph has at most 0.04 s left.
                    if(phase==0&&displayed&&!game.TryGetBossFloorHazard(
                        out _,out _,out _)&&(scenario=="follow"&&!dashLate||
                        boss.AttackTelegraphRemaining<=0.04f))
                    {
                        phase=1;
                        inputStartRemaining=boss.AttackTelegraphRemaining;
                        inputStartFrame=Time.frameCount;
                        // With deferred capture only the frame is stored and no screenshot is
                        // requested now, which is why the log below reports a request frame of -1.
                        if(deferInputCapture)
                            deferredInputCaptureFrame=Time.frameCount;
                        else
                        {
                        DevelopmentDashMacClockTrace.Record(
                            "input-screenshot-request",player,
                            boss.GetInstanceID(),
                            boss.DevelopmentBossActionSequence,
                            "boss-action");
                        RequestCapture("living-"+scenario+"-input-start.png");
                        }
                        Debug.Log(
                            "[SweepInputCapture] "+
                            $"deferred={deferInputCapture} "+
                            $"inputFrame={inputStartFrame} "+
                            $"requestFrame={(deferInputCapture?-1:Time.frameCount)} "+
                            "originalCombatObservationsUnchanged=True "+
                            "pixelsNotInputFrameProof=True");
                    }
                    // The vector to the target is made flat by zeroing y, so a height difference
                    // cannot keep the player from arriving.
                    Vector3 toTarget=followTarget-player.transform.position;
                    toTarget.y=0f;
                    // Arrival means within 0.5 units horizontally. A dash follow also waits for
                    // the dash to end, so phase 2 is never reached in the middle of a dash.
                    if(phase==1&&toTarget.magnitude<=.5f&&(!dashFollow||
                        !player.IsDashing))
                    {
                        phase=2;
                    }
                    // Normalizing gives full stick deflection toward the target; a zero offset
                    // yields a zero vector, so the stick stays centred.
                    if(phase==1) queuedMove=new Vector2(toTarget.x,toTarget.z).normalized;
                    // The first dash request is made on the first phase-1 frame. It records the
                    // cooldown at that moment, which dash coverage requires to be exactly 0, and
                    // the direction the dash was aimed.
                    if(dashFollow&&phase==1&&dashRequests==0)
                    {
                        press=true;
                        dashFirstCooldown=player.DashCooldownRemaining;
                        dashDirection=queuedMove;
                    }
                    else if(dashFollow&&dashRequests==1&&
                        player.DashesUsed==dashesBefore+1&&!player.IsDashing&&
                        player.DashCooldownRemaining>.18f)
                    {
                        // A second press is a retry made right after the first dash has finished,
                        // while more than 0.18 s of cooldown remain. Dash coverage requires this
                        // retry to be blocked, with DashesUsed still exactly one above its
                        // starting value.
                        press=true;
                        dashRetryCooldown=player.DashCooldownRemaining;
                    }
                    if(press)
                    {
                        // dashRequests counts presses, not dashes. The loop waits for two, and
                        // dash coverage requires exactly two.
                        dashRequests++;
                        Debug.Log(
                            $"[PlayerSweepFollowDashRequest] "+
                            $"frame={Time.frameCount} "+
                            $"actor={player.GetInstanceID()} "+
                            $"boss={boss.GetInstanceID()} "+
                            $"attackSequence="+
                            $"{boss.DevelopmentBossActionSequence} "+
                            $"request={dashRequests} "+
                            $"cooldown="+
                            $"{player.DashCooldownRemaining:R} "+
                            $"position="+
                            $"{player.transform.position:R} "+
                            $"input={queuedMove:R} "+
                            $"direction={dashDirection:R} "+
                            $"remaining={boss.AttackTelegraphRemaining:R} "+
                            $"queuedKey=LeftShift "+
                            $"queuedBeforeNextUpdate=True "+
                            $"positionWritten=False "+
                            $"cooldownWritten=False");
                    }
                    // The position is stored before the queued input can take effect, so the log
                    // shows where this frame's input was aimed from.
                    queuedFrom=player.transform.position;
                    Debug.Log(
                    $"[PlayerSweepFollowInput] "+
                    $"frame={Time.frameCount} case={scenario} "+
                    $"phase={phase} "+
                    $"actor={player.GetInstanceID()} "+
                    $"from={queuedFrom:R} "+
                    $"target={followTarget:R} "+
                    $"input={queuedMove:R} "+
                    $"displayed={displayed} "+
                    $"remaining={boss.AttackTelegraphRemaining:R} "+
                    $"attackSequence="+
                    $"{boss.DevelopmentBossActionSequence} "+
                    $"hasFollowTarget="+
                    $"{followArrowSamples>0} "+
                    $"retainedTarget=" +
                    $"{!displayed&&followArrowSamples>0} "+
                    "rendererStateRead=True "+
                    "previousPresentationFrame=True "+
                    "queuedBeforeNextUpdate=True "+
                    "positionWritten=False");
                }
                // Trace records before and after queueing bracket the moment the events enter the
                // input queue in the dash clock trace.
                DevelopmentDashMacClockTrace.Record("input-before-queue",
                    player,boss.GetInstanceID(),boss.DevelopmentBossActionSequence,
                    "boss-action");
                // A dash press takes priority over a movement key, and each queued state holds at
                // most one key. For example, on the first follow-dash frame LeftShift is queued
                // while the stick still carries the direction.
                var queuedKeyboard=press
                    ?new KeyboardState(Key.LeftShift)
                    :key!=Key.None
                        ?new KeyboardState(key)
                        :new KeyboardState();
                InputSystem.QueueStateEvent(keyboard,queuedKeyboard,-1);
                // The gamepad left stick carries queuedMove, which stays zero in every case except
                // following.
                InputSystem.QueueStateEvent(pad,new GamepadState
                {
                    leftStick=queuedMove
                },-1);
                DevelopmentDashMacClockTrace.Record(
                    "input-after-queue",player,boss.GetInstanceID(),
                    boss.DevelopmentBossActionSequence,"boss-action");
                // Yielding null lets the next Update read the queued events; waiting for end of
                // frame then samples after rendering for that frame has run.
                yield return null;
                yield return new WaitForEndOfFrame();
                // A failed sample ends the coroutine without grading anything.
                if(!SampleFrame("live"))yield break;
            }
            // All input is released before the resolving frame, so the final sample reflects the
            // player at rest.
            InputSystem.QueueStateEvent(keyboard,new KeyboardState(),-1);
            queuedMove=Vector2.zero;
            InputSystem.QueueStateEvent(pad,new GamepadState(),-1);
            yield return null;
            yield return new WaitForEndOfFrame();
            if(!SampleFrame("resolved"))yield break;
            probe.Capture("living-"+scenario+"-resolved");
            // Coverage is picked by the first case that matches, in order: boundary, following,
            // timed escape, entry, candidate, route, core, and otherwise only a release during the
            // sweep. For example, a follow-late run needs input to start with at most 0.04 s of
            // telegraph left and must end within 0.5 units of the target in phase 2.
            bool coverage=scenario=="boundary"
                ?boundaryOutsideSamples>0&&
                    boundarySuppressedSamples==boundaryOutsideSamples&&
                    boundaryArrowSamples==0&&boundaryClampSamples>0&&
                    maxDisplacement>=.05f&&movementSamples>0
            :followingRoute
                ?waitingSamples>0&&initialRayHits==1&&
                    inputStartFrame>=0&&inputStartRemaining>0&&
                    (scenario!="follow-late"&&!dashLate||
                    inputStartRemaining<=.04f)&&followArrowSamples>0&&
                    followInputSamples>0&&followStepSamples>0&&
                    followDirectionErrors==0&&
                    Vector3.Distance(player.transform.position,followTarget)
                        <=0.5f&&phase==2
            :timedEscape
                ?waitingSamples>0&&initialRayHits==1&&
                    inputStartFrame>=0&&inputStartRemaining>0&&
                    inputStartRemaining<=(
                    scenario=="timely"?0.55f:0.04f)&&phase==2
            :scenario=="entry"
                ?playerOnly>0&&rawInside>0&&
                    clearDuringFloor>0&&phase==2
            :scenario=="candidate"
                ?candidateOnly>0&&changes>0&&
                    clearDuringFloor>0&&phase==2
            :scenario=="route"
                ?pathOnly>0&&
                    rawPathCrossings>0&&releasedDuringSweep>0
            :scenario=="core"
                ?candidateOnly>0&&
                    selectedBlockedWithAlternative>0&&
                    releasedDuringSweep>0&&localHeroLocatorSamples>0
            :releasedDuringSweep>0;
            // Expected damage depends on the case. "release" needs exactly one floor hit and lower
            // health. "late" and "follow-late" need no floor hit but lower health, which matches
            // the single ray hit expected below. Every other case needs no hit and unchanged
            // health, compared with Approximately because health is a float.
            bool healthChanged=scenario=="release"
                ?floor.DevelopmentPlayerSweepFloorHits==1&&
                    player.Health<healthBefore
            :scenario=="late"||scenario=="follow-late"
                ?floor.DevelopmentPlayerSweepFloorHits==0&&
                    player.Health<healthBefore
            :floor.DevelopmentPlayerSweepFloorHits==0&&
                Mathf.Approximately(player.Health,healthBefore);
            // Without dash following this is simply true. Otherwise it needs exactly two requests
            // but only one dash used, a first press with no cooldown, and a retry blocked with
            // more than 0.18 s of cooldown, with no direction, ability or event failures.
            bool dashCoverage=!dashFollow||
                (dashRequests==2&&
                 player.DashesUsed==dashesBefore+1&&
                 dashSamples>0&&dashProtectedSamples>0&&
                 dashFirstCooldown==0f&&
                 dashRetryCooldown>.18f&&dashRetryBlocked&&
                 dashDirectionErrors==0&&dashPressSamples==2&&
                 dashAbilitySamples>0&&
                 dashAbilityFailures==0&&dashEventSamples>0&&
                 dashEventFailures==0);
            // The overall pass needs one floor impact, four sweep rays resolved and sampled, and
            // one ray hit for the late cases or none otherwise. The sweep warning must also be
            // over. Because && binds tighter than ||, release, route, core and boundary skip the
            // check that the player moved at least 0.5 units with at least one movement sample.
            complete=coverage&&healthChanged&&dashCoverage&&
                floor.DevelopmentPlayerSweepFloorImpacts==1&&
                boss.DevelopmentPrismSweepRaysResolved==4&&
                boss.DevelopmentPlayerSweepRaySamples==4&&
                boss.DevelopmentPlayerSweepRayHits==
                    (scenario=="late"||scenario=="follow-late"?1:0)&&
                boss.CurrentWarningAction!=NetworkEnemyAction.BossPrismSweep&&
                (scenario=="release"||scenario=="route"||
                    scenario=="core"||
                    scenario=="boundary"||
                    maxDisplacement>=0.5f&&movementSamples>0);
            // Every counter and result goes out in one log line, so a failed run can be traced to
            // the condition that missed.
            Debug.Log(
                $"[PlayerSweepFloorCheck] case={scenario} "+
                $"role={player.Role.Id} dashLate={dashLate} "+
                $"frames={frames} playerOnly={playerOnly} "+
                $"candidateOnly={candidateOnly} "+
                $"rawInside={rawInside} clearDuringFloor={clearDuringFloor} "+
                $"releasedDuringSweep={releasedDuringSweep} "+
                $"changes={changes} pathOnly={pathOnly} "+
                $"rawPathCrossings={rawPathCrossings} "+
                $"maxDisplacement={maxDisplacement:R} "+
                $"movementSamples={movementSamples} phase={phase} "+
                $"selectedBlockedWithAlternative="+
                $"{selectedBlockedWithAlternative} "+
                $"allStraightBlocked={allStraightBlocked} "+
                $"selectedStraightClear={selectedStraightClear} "+
                $"localHeroLocatorSamples={localHeroLocatorSamples} "+
                $"waitingSamples={waitingSamples} "+
                $"initialRayHits={initialRayHits} "+
                $"inputStartFrame={inputStartFrame} "+
                $"inputStartRemaining={inputStartRemaining:R} "+
                $"followArrowSamples={followArrowSamples} "+
                $"followInputSamples={followInputSamples} "+
                $"followStepSamples={followStepSamples} "+
                $"followDirectionErrors={followDirectionErrors} "+
                $"followTarget={followTarget:R} "+
                $"followDistance="+
                    $"{Vector3.Distance(player.transform.position,followTarget):R} "+
                $"boundaryOutsideSamples={boundaryOutsideSamples} "+
                $"boundarySuppressedSamples={boundarySuppressedSamples} "+
                $"boundaryArrowSamples={boundaryArrowSamples} "+
                $"boundaryClampSamples={boundaryClampSamples} "+
                $"insideWarningSamples={insideWarningSamples} "+
                $"clearWarningSamples={clearWarningSamples} "+
                $"floorOverrideSamples={floorOverrideSamples} "+
                $"floorImpacts={floor.DevelopmentPlayerSweepFloorImpacts} "+
                $"floorHits={floor.DevelopmentPlayerSweepFloorHits} "+
                $"rays={boss.DevelopmentPrismSweepRaysResolved} "+
                $"playerRaySamples={boss.DevelopmentPlayerSweepRaySamples} "+
                $"playerRayHits={boss.DevelopmentPlayerSweepRayHits} "+
                $"healthBefore={healthBefore:R} "+
                $"healthAfter={player.Health:R} "+
                $"coverage={coverage} health={healthChanged} "+
                $"passed={complete} liveClock=True "+
                "rawClockComparison=False");
            // The dash summary is logged only when the scenario followed with a dash.
            if(dashFollow)
                Debug.Log(
                    $"[PlayerSweepFollowDashCheck] "+
                    $"role={player.Role.Id} dashLate={dashLate} "+
                    $"requests={dashRequests} "+
                    $"dashes={player.DashesUsed-dashesBefore} "+
                    $"pressSamples={dashPressSamples} "+
                    $"abilitySamples={dashAbilitySamples} "+
                    $"abilityFailures={dashAbilityFailures} "+
                    $"eventSamples={dashEventSamples} "+
                    $"eventFailures={dashEventFailures} "+
                    $"dashSamples={dashSamples} "+
                    $"protectedSamples={dashProtectedSamples} "+
                    $"directionErrors={dashDirectionErrors} "+
                    $"firstCooldown={dashFirstCooldown:R} "+
                    $"retryCooldown={dashRetryCooldown:R} "+
                    $"retryBlocked={dashRetryBlocked} "+
                    $"coverage={dashCoverage} "+
                    $"health={healthChanged} passed={complete} "+
                    "originalDash=True "+
                    "walkingResultSeparate=True");
            // The continuation runs only when it was requested and the main check passed;
            // otherwise continuationComplete is not assigned here.
            if(!(dashContinuation&&complete))yield break;
            // The current impact count is the baseline; the loop below waits for exactly one more
            // impact.
            int continuationImpactsBefore=
                floor.DevelopmentPlayerSweepFloorImpacts;
            Vector3 continuationFrom=player.transform.position;
            // This fixed point is where the player is steered while no floor hazard is active.
            Vector3 continuationTarget=new Vector3(4f,0,-1f);
            bool continuationEscaped=false;
            bool continuationFailureScreenshot=false;
            bool continuationFloorScreenshot=false;
            bool continuationEscapedScreenshot=false;
            int continuationFrames=0;
            int continuationNewFloorSamples=0;
            int continuationNextWarningSamples=0;
            int continuationFailedSamples=0;
            int continuationMovingControlSamples=0;
            int continuationInsideSamples=0;
            int continuationOutsideSamples=0;
            int continuationDirectionFailures=0;
            // Health is stored before the continuation so that the largest loss during it can be
            // tracked.
            float continuationHealthBefore=player.Health;
            float continuationMaximumHealthLoss=0f;
            int continuationFloorHitsBefore=
                floor.DevelopmentPlayerSweepFloorHits;
            // The UI may be missing; the ability readout check below then fails that frame and
            // logs "ui missing".
            var ui=FindFirstObjectByType<AscentRuntimeUi>();
            float continuationDeadline=
                Time.realtimeSinceStartup+9f;
            // The loop ends at the first new floor impact or after nine real seconds, whichever
            // comes first.
            while(floor.DevelopmentPlayerSweepFloorImpacts==
                    continuationImpactsBefore&&
                    Time.realtimeSinceStartup<continuationDeadline)
            {
                Vector3 framePosition=player.transform.position;
                Vector2 continuationInput=Vector2.zero;
                // The floor is read before the frame so that input can be chosen from it; a second
                // read after the frame is used for grading.
                bool activeFloor=game.TryGetBossFloorHazard(
                    out Vector3 floorCenter,out float floorRadius,
                    out int floorSequence);
                // Steering is flat. With a floor active, the player pushes straight away from its
                // centre and counts as escaped at radius plus 0.9: with radius 3, a distance of
                // 3.9 escapes. Without a floor, the player heads for the target and stops within
                // 0.15. Once escaped, the input stays zero.
                if(continuationMove&&!continuationEscaped)
                {
                    Vector3 continuationRepellent=activeFloor
                        ?framePosition-floorCenter
                        :continuationTarget-framePosition;
                    continuationRepellent.y=0f;
                    if(activeFloor&&continuationRepellent.magnitude>=
                        floorRadius+0.9f)
                    {
                        continuationEscaped=true;
                    }
                    else if(activeFloor||
                        continuationRepellent.magnitude>0.15f)
                    {
                        // If the player is at the exact floor centre, the away vector is nearly
                        // zero, so straight up on the stick is used instead of normalizing it.
                        continuationInput=
                            continuationRepellent.sqrMagnitude>1E-4f
                                ?new Vector2(
                                    continuationRepellent.x,
                                    continuationRepellent.z).normalized
                                :Vector2.up;
                    }
                }
                // Without moving control, nothing is queued in this loop, and the route check
                // below then expects a zero move.
                if(continuationMove)
                {
                    InputSystem.QueueStateEvent(keyboard,
                        new KeyboardState(),-1);
                    InputSystem.QueueStateEvent(pad,new GamepadState
                    {
                        leftStick=continuationInput
                    },-1);
                    Debug.Log(
                        $"[PlayerSweepDashContinuationInput] "+
                        $"frame={Time.frameCount} "+
                        $"actor={player.GetInstanceID()} "+
                        $"boss={boss.GetInstanceID()} "+
                        $"from={framePosition:R} "+
                        $"input={continuationInput:R} "+
                        $"approachTarget={continuationTarget:R} "+
                        $"floor={activeFloor} "+
                        $"floorSequence={floorSequence} "+
                        $"center={floorCenter:R} "+
                        $"radius={floorRadius:R} "+
                        $"escaped={continuationEscaped} "+
                        $"attackSequence="+
                        $"{boss.DevelopmentBossActionSequence} "+
                        "scriptedInputTarget=True "+
                        "rendererTarget=False "+
                        "queuedBeforeNextUpdate=True "+
                        "positionWritten=False "+
                        "clocksWritten=False");
                }
                // As in the main loop, one Update consumes the input and then end of frame is
                // reached before grading.
                yield return null;
                yield return new WaitForEndOfFrame();
                // The post-frame floor read drives every tally and screenshot below.
                bool observedFloor=game.TryGetBossFloorHazard(
                    out Vector3 observedCenter,out float observedRadius,
                    out int observedSequence);
                if(observedFloor)continuationNewFloorSamples++;
                Vector3 continuationDisplacement=
                    player.transform.position-framePosition;
                continuationDisplacement.y=0f;
                // With moving control, the router's move must match the queued stick to within
                // 0.01 (a squared distance below 1E-4); without it, the move must be exactly zero.
                Vector2 requestedMove=AscentInputRouter.ReadMove();
                bool inputRouteReady=continuationMove
                    ?(requestedMove-continuationInput).sqrMagnitude<1E-4f
                    :AscentInputRouter.ReadMove()==Vector2.zero;
                // Direction is graded only on frames with real input (length above 0.1) and real
                // movement (more than 0.01 units). An alignment below 0.995 allows roughly 5.7
                // degrees between the step and the input.
                if(continuationMove&&
                    continuationInput.sqrMagnitude>.01f&&
                    continuationDisplacement.sqrMagnitude>1E-4f)
                {
                    continuationMovingControlSamples++;
                    float alignment=Vector2.Dot(
                        new Vector2(
                            continuationDisplacement.x,
                            continuationDisplacement.z).normalized,
                        continuationInput);
                    if(alignment<.995f) continuationDirectionFailures++;
                }
                // This distance uses full 3D positions, unlike the flat steering vector. It is
                // infinite when no floor exists, so both comparisons below fail.
                float continuationFloorDistance=observedFloor
                    ?Vector3.Distance(player.transform.position,observedCenter)
                    :float.PositiveInfinity;
                if(observedFloor&&
                    continuationFloorDistance<=observedRadius)
                {
                    continuationInsideSamples++;
                }
                // Outside samples count only after steering has escaped, using the same 0.9 margin
                // past the observed radius.
                if(observedFloor&&continuationEscaped&&
                    continuationFloorDistance>=observedRadius+.9f)
                {
                    continuationOutsideSamples++;
                }
                // These samples show the boss telegraphing some action other than the prism sweep,
                // which shows that the next attack began.
                if(boss.IsTelegraphingAttack&&
                    boss.CurrentWarningAction!=NetworkEnemyAction.BossPrismSweep)
                {
                    continuationNextWarningSamples++;
                }
                bool coreGuidance=world
                    .DevelopmentDashContinuationGuidanceReady(
                        boss,out string continuationGuidance);
                string continuationUi="ui missing";
                // continuationUi starts as "ui missing" and is only overwritten when a UI exists,
                // so the log always has a readout.
                bool continuationAbility=ui!=null&&
                    ui.DevelopmentDashAbilityReadoutReady(out continuationUi);
                // A frame is stable only if guidance and the ability readout are ready, no dash is
                // running, exactly one dash has been used, input routing matches, there is no
                // spawn protection, time runs at scale 1, and there is no fixed capture delta.
                bool stableFrame=coreGuidance&&continuationAbility&&
                    !player.IsDashing&&
                    player.DashesUsed==dashesBefore+1&&
                    inputRouteReady&&
                    !game.IsSpawnProtected&&
                    Time.timeScale==1f&&
                    Time.captureDeltaTime==0f;
                continuationFrames++;
                // Each continuation frame also counts as one check on the shared probe.
                probe.checks++;
                if(!stableFrame)continuationFailedSamples++;
                // The largest loss is kept, not the final one, so damage that is later healed
                // still shows.
                continuationMaximumHealthLoss=Mathf.Max(
                    continuationMaximumHealthLoss,
                    continuationHealthBefore-player.Health);
                Debug.Log(
                    $"[PlayerSweepDashContinuationFrame] "+
                    $"frame={Time.frameCount} "+
                    $"actor={player.GetInstanceID()} "+
                    $"boss={boss.GetInstanceID()} "+
                    $"position={player.transform.position:R} "+
                    $"action={boss.CurrentWarningAction} "+
                    $"attackSequence="+
                    $"{boss.DevelopmentBossActionSequence} "+
                    $"enemyCount={game.Enemies.Count} "+
                    $"movingControl={continuationMove} "+
                    $"from={framePosition:R} "+
                    $"input={continuationInput:R} "+
                    $"received={requestedMove:R} "+
                    $"step={continuationDisplacement:R} "+
                    $"inputReady={inputRouteReady} "+
                    $"floorDistance="+
                    $"{continuationFloorDistance:R} "+
                    $"warning={boss.IsTelegraphingAttack} "+
                    $"warningRemaining="+
                    $"{boss.AttackTelegraphRemaining:R} "+
                    $"warningProgress="+
                    $"{boss.AttackTelegraphProgress:R} "+
                    $"floor={observedFloor} "+
                    $"floorSequence={observedSequence} "+
                    $"center={observedCenter:R} "+
                    $"radius={observedRadius:R} "+
                    $"floorImpacts="+
                    $"{floor.DevelopmentPlayerSweepFloorImpacts} "+
                    $"health={player.Health:R} "+
                    $"downed={player.IsDowned} "+
                    $"dashing={player.IsDashing} "+
                    $"dashProtected="+
                    $"{player.DevelopmentDashInvulnerable} "+
                    $"cooldown="+
                    $"{player.DashCooldownRemaining:R} "+
                    $"deltaTime={Time.deltaTime:R} "+
                    $"abilityReady={continuationAbility} "+
                    $"{continuationUi} "+
                    $"worldReady={coreGuidance} "+
                    $"{continuationGuidance} passed={stableFrame} "+
                    "originalContinuation=True "+
                    "endOfFrame=True "+
                    "safetyCertified=False");
                // Each screenshot flag makes its capture fire at most once per continuation.
                if(observedFloor&&!continuationFloorScreenshot)
                {
                    RequestCapture("living-dash-next-floor.png");
                    continuationFloorScreenshot=true;
                }
                if(continuationMove&&continuationEscaped&&observedFloor&&
                    !continuationEscapedScreenshot)
                {
                    RequestCapture("living-dash-next-floor-escaped.png");
                    continuationEscapedScreenshot=true;
                }
                if(!stableFrame&&!continuationFailureScreenshot)
                {
                    RequestCapture("living-dash-continuation-failed.png");
                    continuationFailureScreenshot=true;
                }
            }
            // A stationary run needs only a new floor, a next warning, no unstable frame and
            // exactly one more impact. Moving control additionally needs inside and outside
            // samples, an escape, no direction failures, no health loss, no new floor hits, and
            // the player not downed.
            continuationComplete=continuationFrames>0&&
                continuationNewFloorSamples>0&&
                continuationNextWarningSamples>0&&
                continuationFailedSamples==0&&
                floor.DevelopmentPlayerSweepFloorImpacts==
                    continuationImpactsBefore+1&&
                (!continuationMove||
                    continuationMovingControlSamples>0&&
                    continuationInsideSamples>0&&
                    continuationOutsideSamples>0&&
                    continuationEscaped&&
                    continuationDirectionFailures==0&&
                    continuationMaximumHealthLoss==0f&&
                    !player.IsDowned&&
                    floor.DevelopmentPlayerSweepFloorHits==
                        continuationFloorHitsBefore);
            // Only the stick needs resetting; each moving iteration already queued an empty
            // keyboard state.
            if(continuationMove)
            {
                InputSystem.QueueStateEvent(pad,new GamepadState(),-1);
            }
            // The capture shows the final state, and the log reports the earlier result as
            // legacyPassed beside this one.
            probe.Capture("living-dash-continuation-resolved");
            Debug.Log(
                $"[PlayerSweepDashContinuationCheck] "+
                $"frames={continuationFrames} "+
                $"newFloorSamples={continuationNewFloorSamples} "+
                $"nextWarningSamples={continuationNextWarningSamples} "+
                $"failedSamples={continuationFailedSamples} "+
                $"initialImpacts={continuationImpactsBefore} "+
                $"floorImpacts="+
                $"{floor.DevelopmentPlayerSweepFloorImpacts} "+
                $"healthBefore={continuationHealthBefore:R} "+
                $"healthAfter={player.Health:R} "+
                $"maximumHealthLoss=" +
                $"{continuationMaximumHealthLoss:R} "+
                $"movingControl={continuationMove} "+
                $"movingSamples={continuationMovingControlSamples} "+
                $"insideSamples={continuationInsideSamples} "+
                $"outsideSamples={continuationOutsideSamples} "+
                $"escaped={continuationEscaped} "+
                $"directionFailures="+
                $"{continuationDirectionFailures} "+
                $"initialFloorHits="+
                $"{continuationFloorHitsBefore} "+
                $"floorHits="+
                $"{floor.DevelopmentPlayerSweepFloorHits} "+
                $"displacement={Vector3.Distance(continuationFrom,player.transform.position):R} "+
                $"legacyPassed={complete} "+
                $"passed={continuationComplete} "+
                "clocksWritten=False "+
                "positionWritten=False "+
                "damageCertified=False");
        }
        }
    }
}
