/*
 * Runs frame-by-frame checks on rescue scenarios: a player being revived by an AI companion, a
 * rescue handed from one companion to another, and a timed player-driven revive of two downed
 * allies. Each check method reads live game, world-UI and HUD state and combines many conditions
 * into one pass flag. It also bumps frame counters on the state object it was given and the
 * probe-wide checks tally, logs a tagged line, and on failure calls Capture and Fail with the
 * stage name. TimedRescueRun drives the keyboard revive input through QueueRescueKey between frame
 * waits and calls CheckTimedFrame after each end of frame. PhaseTwoFloorScenario only holds fields
 * and forwards its coroutine to RunPhaseTwoFloor.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Passes only if all three actors are enabled, the run is live, time runs unscaled with no
        /// fixed capture step, the rescue copy and health text are ready, panels, overlaps and text
        /// meshes agree, bram is the assignee while the player is down, and nox has never started a
        /// player rescue. Counters are bumped whether or not the frame passed.
        /// </summary>
        private bool CheckAiRescueFrame(string stage,ref AiRescueState state)
        {
            bool copy=state.world.DevelopmentPlayerAiRescueCopyReady();
            bool player=state.ui.DevelopmentPlayerAiRescueHealthReady();
            // The expected panel count follows the player's downed state, so a downed player needs
            // exactly 1 rescue panel and an upright one needs 0.
            bool passed=state.player.enabled && state.bram.enabled && state.nox.enabled &&
                !state.game.IsRunOver && Time.timeScale==1f && Time.captureDeltaTime==0f &&
                copy && player &&
                state.world.DevelopmentRescuePanelsReady(state.player.IsDowned ? 1 : 0) &&
                state.world.DevelopmentRescueLabelOverlaps()==0 &&
                state.world.DevelopmentRescueTextMeshesReady() && (!state.player.IsDowned ||
                state.game.PlayerRescueAssignee==state.bram) &&
                state.nox.PlayerRescuesStarted==0;
            // checks is shared by every check method in the probe, so it counts all sampled frames
            // across scenarios.
            state.frames++;checks++;
            // A waiting frame is one where the player is down but nobody is actively reviving
            // them.
            if(state.player.IsDowned && !state.player.IsBeingRevived)state.waitingFrames++;
            if(state.player.IsDowned && state.bram.IsRescuingPlayer)state.channelFrames++;
            // resumedFrames counts channel frames only in the stage literally named "resume", so
            // callers must use that exact string.
            if(stage=="resume" && state.player.IsDowned && state.bram.IsRescuingPlayer)state.resumedFrames++;
            // 0.99 marks the near-complete band that the timed run also watches for rounding to
            // 100.
            if(state.player.IsDowned && state.player.DownedReviveProgress>=0.99f)
                state.nearFrames++;
            Debug.Log(
                $"[CompanionRescueTimedFrame] frame={Time.frameCount} stage={stage} downed={state.player.IsDowned} "+
                $"channel={state.bram.IsRescuingPlayer} beingRevived={state.player.IsBeingRevived} "+
                $"progress={state.player.DownedReviveProgress:R} health={state.player.Health:R}/"+
                $"{state.player.MaxHealth:R} copy={copy} healthCopy={player} passed={passed} readOnly=True");
            // The frame result is still returned after Fail so the calling coroutine can stop
            // itself.
            if(!passed)
            {
                Capture("ai-rescue-failed-"+stage);
                Fail("AI rescue frame failed: "+stage);
            }
            return passed;
        }
        /// <summary>
        /// Mutable struct of counters: it must reach CheckAiRescueFrame by ref, or the increments
        /// land on a copy and are lost.
        /// </summary>
        private struct AiRescueState
        {
            public LocalizationSmokeProbe probe;
            public AscentRuntimeUi ui;
            public AscentGame game;
            public AscentWorldUi world;
            public PlayerHero player;
            public CoopCompanion bram;
            public CoopCompanion nox;
            public int frames;
            public int waitingFrames;
            public int channelFrames;
            public int resumedFrames;
            public int nearFrames;
        }
        private sealed partial class CompanionHandoffRun
        {
            public LocalizationSmokeProbe probe;
            public AscentRuntimeUi ui;
            public AscentGame game;
            public AscentWorldUi world;
            public PlayerHero player;
            public CoopCompanion bram;
            public CoopCompanion nox;
            public bool handedOff;
            public int frames;
            public int firstFrames;
            public int waitingFrames;
            public int takeoverFrames;
            public int nearFrames;
            /// <summary>
            /// this cannot be passed by ref, so it is copied to a local first; because the type is
            /// a class, the counters still update this same object.
            /// </summary>
            private bool Check(string stage)
            {
                CompanionHandoffRun state=this;
                return probe.CheckHandoffFrame(stage,ref state);
            }
        }
        /// <summary>
        /// The expected rescuer is nox once handedOff is set and bram before that. Panels must
        /// equal the number of downed characters among player and bram, so both down means 2. After
        /// handoff, bram must be down, exactly one handoff must be recorded with the label "BRAM →
        /// NOX", and bram's own revive progress must be 0 while the player stays down.
        /// </summary>
        private bool CheckHandoffFrame(string stage,ref CompanionHandoffRun state)
        {
            CoopCompanion actor=
                state.handedOff ? state.nox : state.bram;
            bool player=state.world.DevelopmentPlayerAiRescueCopyReady();
            // Onscreen companion copy is required only while bram is downed; otherwise this term
            // passes.
            bool bramCopy=!state.bram.IsDowned ||
                state.world.DevelopmentOnscreenRescueCopyReady(out _);
            bool health=state.ui.DevelopmentPlayerAiRescueHealthReady();
            bool passed=state.player.enabled && state.bram.enabled && state.nox.enabled &&
                !state.game.IsRunOver && Time.timeScale==1f && Time.captureDeltaTime==0f &&
                player && bramCopy && health &&
                state.world.DevelopmentRescuePanelsReady(
                    (state.player.IsDowned ? 1 : 0) + (state.bram.IsDowned ? 1 : 0)) &&
                state.world.DevelopmentRescueLabelOverlaps()==0 &&
                state.world.DevelopmentRescueTextMeshesReady() && (!state.player.IsDowned ||
                state.game.PlayerRescueAssignee==actor) &&
                (!state.handedOff || (state.bram.IsDowned &&
                state.game.PlayerRescueHandoffs==1 &&
                state.game.PlayerRescueHandoffLabel=="BRAM → NOX")) &&
                (!(state.player.IsDowned && state.handedOff) || state.bram.ReviveProgress==0f);
            state.frames++;checks++;
            // Before handoff, only bram's channel frames are counted; the three counters below
            // count only after handoff.
            if(!state.handedOff && state.bram.IsRescuingPlayer)state.firstFrames++;
            if(state.handedOff && state.player.IsDowned && !state.player.IsBeingRevived)state.waitingFrames++;
            if(state.handedOff && state.player.IsDowned && state.nox.IsRescuingPlayer)state.takeoverFrames++;
            if(state.handedOff && state.player.IsDowned && state.player.DownedReviveProgress>=0.99f)
                state.nearFrames++;
            Debug.Log(
                $"[CompanionHandoffTimedFrame] frame={Time.frameCount} stage={stage} downed={state.player.IsDowned} "+
                $"bramDowned={state.bram.IsDowned} assigned={state.game.PlayerRescueAssignee?.Role?.Id} "+
                $"expected={actor.Role.Id} bramChannel={state.bram.IsRescuingPlayer} "+
                $"noxChannel={state.nox.IsRescuingPlayer} "+
                $"progress={state.player.DownedReviveProgress:R} playerCopy={player} companionCopy={bramCopy} healthCopy={health} passed={passed} readOnly=True");
            if(!passed)
            {
                Capture("handoff-failed-"+stage);
                Fail("AI handoff frame failed: "+stage);
            }
            return passed;
        }
        /// <summary>
        /// Returns every TacticalWorldPing in the scene whose command kind is not None, in no
        /// particular order.
        /// </summary>
        internal static TacticalWorldPing[] FindCommandPings()=>
            FindObjectsByType<TacticalWorldPing>(FindObjectsSortMode.None)
                .Where(ping=>ping.DevelopmentCommandKind!=
                    NetworkPartyCommandKind.None).ToArray();
        /// <summary>
        /// Holds the state of a timed revive of two downed companions, first and then second.
        /// deadline is reused by every wait loop, and completed turns true only if the whole
        /// sequence passes.
        /// </summary>
        private sealed class TimedRescueRun
        {
            public AscentWorldUi world;
            public AscentRuntimeUi ui;
            public PlayerHero player;
            public int sampledFrames;
            public LocalizationSmokeProbe probe;
            public int nearCompletionFrames;
            public int legacyEarly100Frames;
            public CoopCompanion first;
            public bool firstPercentCapture;
            public CoopCompanion second;
            public bool secondPercentCapture;
            public bool firstNearCompletion;
            public bool secondNearCompletion;
            public float deadline;
            public float firstPeak;
            public float releasedProgress;
            public float decayedProgress;
            public float clockStart;
            public bool completed;
            /// <summary>
            /// The gamepad argument is not used; only the keyboard is driven. Any failed stage ends
            /// the coroutine with yield break, leaving completed false.
            /// </summary>
            internal IEnumerator RunTimedRescue(Keyboard keyboard,Gamepad unused)
            {
                LocalizationSmokeProbe.RescueInputScope input=default;
                input.keyboard=keyboard;
                // Starts with the revive key released so the idle check sees held false.
                LocalizationSmokeProbe.QueueRescueKey(false,ref input);
                yield return null;
                yield return null;
                // Two frames, then end of frame, let input, game and UI updates settle before
                // state is read.
                yield return new WaitForEndOfFrame();
                // Idle expects both allies downed (2) and no held input.
                if(!CheckTimedFrame("idle",2,false))yield break;
                probe.Capture("timed-idle");
                LocalizationSmokeProbe.QueueRescueKey(true,ref input);
                // Deadlines use realtimeSinceStartup, so an 8-second cap holds even if the game
                // clock stalls.
                deadline=Time.realtimeSinceStartup+8f;
                while(first.ReviveProgress<0.4f &&
                    Time.realtimeSinceStartup<deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if(!CheckTimedFrame("first-channel",2,true))yield break;
                    // firstPeak starts at 0 and tracks the highest progress seen; any drop while
                    // the key is held fails the run.
                    if(first.ReviveProgress<firstPeak)
                    {
                        probe.Fail("Timed rescue progress regressed while held.");
                        yield break;
                    }
                    firstPeak=first.ReviveProgress;
                }
                // The loop can also end on timeout, so the player must still be channeling on
                // first with at least 0.4 progress and first still down.
                if(!player.IsReviving ||
                    player.CurrentReviveTarget!=first ||
                    firstPeak<0.4f || !first.IsDowned)
                {
                    probe.Fail("Timed first channel did not reach partial progress.");
                    yield break;
                }
                probe.Capture("timed-partial");
                LocalizationSmokeProbe.QueueRescueKey(false,ref input);
                yield return null;
                yield return null;
                yield return new WaitForEndOfFrame();
                // After release, progress must have fallen below the peak but stay above 0. For
                // example, a peak of 0.42 needs a release value in (0, 0.42).
                releasedProgress=first.ReviveProgress;
                if(!CheckTimedFrame("release",2,false) ||
                    player.IsReviving || player.CurrentReviveTarget!=null ||
                    releasedProgress>=firstPeak ||
                    releasedProgress<=0f)
                {
                    probe.Fail("Timed release failed to stop channel and reduce partial progress.");
                    yield break;
                }
                probe.Capture("timed-release");
                // Comparing Time.time with releaseTime later proves game time moved during the
                // decay window.
                float releaseTime=Time.time;
                // A short 0.35-second real-time window, checked every frame, in which idle
                // progress should keep falling.
                deadline=Time.realtimeSinceStartup+0.35f;
                while(Time.realtimeSinceStartup<deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if(!CheckTimedFrame("decay",2,false))yield break;
                }
                decayedProgress=first.ReviveProgress;
                if(Time.time<=releaseTime || decayedProgress>=
                    releasedProgress || decayedProgress<=0f)
                {
                    probe.Fail("Timed idle progress did not decay on the live companion update.");
                    yield break;
                }
                probe.Capture("timed-decay");
                // Snapshot of retarget count; the automatic switch to second must add exactly one.
                int retargets=player.ReviveTargetRetargets;
                LocalizationSmokeProbe.QueueRescueKey(true,ref input);
                deadline=Time.realtimeSinceStartup+8f;
                while(first.IsDowned &&
                    Time.realtimeSinceStartup<deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // The downed check is skipped once first is revived, since CheckTimedFrame
                    // would still expect 2 downed.
                    if(!first.IsDowned)break;
                    if(!CheckTimedFrame("resume",2,true))yield break;
                }
                // first is disabled, and its rescue stopped, before its result is read so no later
                // update can change its health or progress.
                first.enabled=false;
                Debug.Log($"[RescueTimedHandoff] frame={Time.frameCount} "+
                    $"firstDowned={first.IsDowned} "+
                    $"firstHealth={first.HealthFraction:F4} "+
                    $"secondProgress={second.ReviveProgress:F4} "+
                    $"firstAiStarts={first.CompanionRescuesStarted} "+
                    $"firstAiCompletions={first.CompanionRescuesCompleted}");
                first.StopRescueForRunResult();
                // A natural completion must leave first standing at 55% health (±0.001), and
                // second must not yet have any progress.
                if(first.IsDowned ||
                    Mathf.Abs(first.HealthFraction-0.55f)>.001f ||
                    second.ReviveProgress!=0f)
                {
                    probe.Fail("Timed first ally did not complete naturally at 55% health.");
                    yield break;
                }
                deadline=Time.realtimeSinceStartup+8f;
                // The key stays held from the earlier press; reaching 0.25 on second shows the
                // player retargeted without a new press.
                while(second.ReviveProgress<0.25f &&
                    Time.realtimeSinceStartup<deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if(!CheckTimedFrame("second-channel",1,true))yield break;
                }
                if(!player.IsReviving || player.CurrentReviveTarget!=
                    second || second.ReviveProgress<0.25f ||
                    player.ReviveTargetRetargets!=retargets+1)
                {
                    probe.Fail("Timed natural completion did not retarget the second ally.");
                    yield break;
                }
                probe.Capture("timed-second");
                deadline=Time.realtimeSinceStartup+8f;
                while(second.IsDowned &&
                    Time.realtimeSinceStartup<deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if(!second.IsDowned)break;
                    if(!CheckTimedFrame("second-finish",1,true))yield break;
                }
                // second is frozen the same way before the final frames are sampled.
                second.enabled=false;
                yield return null;
                yield return null;
                yield return new WaitForEndOfFrame();
                // With nobody downed and the key still held, any revive target, selection marker,
                // mobile prompt or direction indicator left showing fails the run.
                if(second.IsDowned ||
                    Mathf.Abs(second.HealthFraction-0.55f)>.001f ||
                    !CheckTimedFrame("completed-held",0,true) || player.IsReviving ||
                    player.CurrentReviveTarget!=null ||
                    player.ReviveSelectionMarkerVisible ||
                    ui.DevelopmentMobileReviveVisible ||
                    ui.ReviveDirectionIndicatorVisible)
                {
                    probe.Fail("Timed completed rescue retained target or rescue guidance.");
                    yield break;
                }
                LocalizationSmokeProbe.QueueRescueKey(false,ref input);
                yield return null;
                yield return null;
                yield return new WaitForEndOfFrame();
                // Time.time must have passed clockStart, proving the run used the live game clock.
                if(!CheckTimedFrame("completed-released",0,false) ||
                    Time.time<=clockStart)
                {
                    probe.Fail("Timed final input release or live clock invalid.");
                    yield break;
                }
                probe.Capture("timed-completed");
                completed=true;
            }
            /// <summary>
            /// downed is the number of allies expected to be down, and held is the expected
            /// revive-button state as seen by both the input router and the player.
            /// </summary>
            internal bool CheckTimedFrame(string stage,int downed,bool held)
            {
                // Onscreen rescue copy is checked only when at least one ally is down.
                bool copy=downed==0 || world.DevelopmentOnscreenRescueCopyReady(
                    out _);
                // When the mobile prompt shows, it must fit, have submitted copy, and equal
                // RescueHudText.Mobile for the player's current selection. Below full progress,
                // neither the label nor the rendered text may contain "100%".
                bool mobileCopy=
                    !ui.DevelopmentMobileReviveVisible || (
                    ui.DevelopmentMobileReviveFits &&
                    ui.DevelopmentMobileReviveSubmittedCopyReady &&
                    ui.DevelopmentMobileReviveLabel==RescueHudText.Mobile(
                        player.ReviveSelectionLabel,player.IsApproachingRevive,
                        player.IsReviving,player.ReviveSelectionProgress) &&
                    (player.ReviveSelectionProgress>=1f ||
                    (!ui.DevelopmentMobileReviveLabel.Contains("100%") &&
                    !ui.DevelopmentMobileReviveRenderedLabel.Contains("100%"))));
                // With the -ascentRescuePercentMobile argument and any ally down, the mobile
                // prompt must be visible. The active prompt scheme must be keyboard and mouse.
                bool passed=Time.timeScale==1f && Time.captureDeltaTime==0f &&
                    player.enabled && AscentInputRouter.ReviveHeld()==held &&
                    player.ReviveHeld==held && PcGamepadSupport.ActiveScheme==
                    InputPromptScheme.KeyboardMouse &&
                    world.DevelopmentRescuePanelsReady(downed) &&
                    world.DevelopmentRescueLabelOverlaps()==0 &&
                    world.DevelopmentRescueTextMeshesReady() && copy &&
                    mobileCopy && (downed==0 ||
                    !Array.Exists(Environment.GetCommandLineArgs(),
                        argument=>argument=="-ascentRescuePercentMobile") ||
                    ui.DevelopmentMobileReviveVisible);
                sampledFrames++;probe.checks++;
                CoopCompanion actor=player.CurrentReviveTarget;
                // Samples only the near-complete band, progress in [0.99, 1), on a target that is
                // still down.
                if(actor!=null && actor.IsDowned &&
                    actor.ReviveProgress>=0.99f && actor.ReviveProgress<1f)
                {
                    float progress=actor.ReviveProgress;
                    // Rounded whole-percent text: 0.996 gives 99.6, which formats as "100"
                    // although the revive is unfinished. Such frames are counted as
                    // legacyEarly100Frames.
                    string legacy=(Mathf.Clamp01(progress)*100f).ToString(
                        "0",System.Globalization.CultureInfo.InvariantCulture);
                    nearCompletionFrames++;
                    if(legacy=="100")legacyEarly100Frames++;
                    Debug.Log(
                        $"[RescuePercentFrame] frame={Time.frameCount} "+
                        $"actor={actor.GetInstanceID()} role={actor.Role.Id} "+
                        $"progress={progress:R} downed={actor.IsDowned} "+
                        $"legacyPercent={legacy} "+
                        $"actualPercent={RescueHudText.ProgressPercent(progress)} "+
                        $"mobileVisible={ui.DevelopmentMobileReviveVisible} "+
                        $"mobile={ui.DevelopmentMobileReviveLabel.Replace('\n','|')} "+
                        $"rendered={ui.DevelopmentMobileReviveRenderedLabel.Replace('\n','|')} "+
                        $"passed={passed} readOnly=True liveClock=True");
                    // The first rounded-to-100 frame per companion is captured once, guarded by
                    // its capture flag.
                    if(legacy=="100" && (
                        (actor==first && !firstPercentCapture) ||
                        (actor==second && !secondPercentCapture)))
                    {
                        probe.Capture("timed-near-completion-"+actor.Role.Id);
                        if(actor==first)firstPercentCapture=true;
                        if(actor==second)secondPercentCapture=true;
                    }
                    // Near-completion flags are set for any frame in the band, whatever the
                    // rounded value.
                    if(actor==first)firstNearCompletion=true;
                    if(actor==second)secondNearCompletion=true;
                }
                // The failure message records both held readings and both copy results to show
                // which term failed.
                if(!passed)
                {
                    probe.Capture("timed-failed-"+stage);
                    probe.Fail($"Timed rescue frame: {stage} downed={downed} routedHeld={AscentInputRouter.ReviveHeld()} playerHeld={player.ReviveHeld} copy={copy} mobile={mobileCopy}");
                }
                return passed;
            }
        }
        private sealed partial class PhaseTwoFloorScenario
        {
            public EncounterObjectiveController floor;
            public LocalizationSmokeProbe probe;
            public float deadline;
            public AscentGame game;
            public PlayerHero player;
            public string scenario;
            public Vector3 start;
            public int previousSequence;
            public int firstFrames;
            public AscentWorldUi world;
            public EnemyAgent boss;
            public int floorSamples;
            public int movingSamples;
            public int frames;
            public int failures;
            public bool complete;
            public float healthBefore;
            internal IEnumerator RunFloorProbe(
                Keyboard keyboard,Gamepad pad)
            {
                // Returns the enumerator directly, so nothing runs until the caller starts or
                // steps it.
                return RunPhaseTwoFloor(keyboard,pad);
            }
        }
    }
}
