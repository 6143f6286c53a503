/*
 * Drives a development-only combat probe inside a running game, choosing one scripted scenario
 * from command-line switches. Begin checks two isolation flags, disables the game and player,
 * picks a report scope, output path and watchdog deadline, and starts Run. Run advances Steps one
 * MoveNext at a time and turns an exception or normal completion into Finish. Steps installs
 * synthetic keyboard and gamepad devices and a fixed 60 Hz frame time, then runs the first
 * matching scenario or a default routed-input sweep. Button and Direction turn a mode number (0
 * keyboard, 1 gamepad, 2 virtual) into queued device state or direct player calls.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.SceneManagement;
namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe:MonoBehaviour
    {
        /// <summary>
        /// Synthetic devices created in Steps. Button and Direction queue state on them, so they
        /// stay null until Steps has passed its first frame.
        /// </summary>
        Keyboard keyboard;
        Gamepad gamepad;
        /// <summary>
        /// Captured in Steps just before probeSettings, a cloned copy that ignores window focus,
        /// becomes the active InputSystem settings.
        /// </summary>
        InputSettings originalSettings;
        InputSettings probeSettings;
        EventSystem probeNavigationSystem;
        bool originalNavigationEvents;
        AscentGame game;
        PlayerHero player;
        /// <summary>
        /// Once true, Update stops its watchdog check and Run's loop exits at its next resume.
        /// </summary>
        bool complete;
        /// <summary>
        /// Realtime seconds. Begin sets 300, 150 or 90 seconds from start, and the revive pause and
        /// pressure branches in Steps replace it with now plus 180.
        /// </summary>
        float deadline;
        /// <summary>
        /// JSON path under the persistent storage folder, with a random GUID name so each run
        /// writes its own file.
        /// </summary>
        string output;
        /// <summary>
        /// Scenario flags parsed from the command line. Several can be set at once, and the order
        /// of the if-chain in Steps decides which one runs.
        /// </summary>
        bool damageMode;
        bool areaMode;
        bool liveMode;
        bool survivalMode;
        bool rescueMode;
        bool rescueHandoffMode;
        bool rescueTerminalMode;
        bool restartMode;
        bool roomInputMode;
        bool blessingUiMode;
        bool roleSwitchMode;
        bool roleResumeMode;
        bool pivotCombatMode;
        bool survivalHudMode;
        bool survivalSequenceMode;
        bool runeHudMode;
        RoleResumeSample activeResumeSample;
        InputActionAsset probeUiActions;
        ReadOnlyArray<InputDevice>? originalUiDevices;
        public void Begin(AscentGame target)
        {
            // Throws before any game state is touched unless both main-combat and in-memory
            // validation flags are set.
            if(!DevelopmentStorageScope.MainCombatValidation||!DevelopmentStorageScope.InMemoryValidation)throw new InvalidOperationException("Isolated combat probe flag required");
            game=target;
            player=game.Player;
            // Disabling both components stops their Update calls, so nothing runs before the probe
            // starts. Steps re-enables the player only after the synthetic devices are routed.
            game.enabled=false;
            player.enabled=false;
            // Each switch is an exact, case-sensitive match anywhere in the argument list.
            var arguments = Environment.GetCommandLineArgs();
            pivotCombatMode = Array.IndexOf(arguments, "-ascentMainPivotCombatSmoke") >= 0;
            survivalHudMode = Array.IndexOf(arguments, "-ascentMainSurvivalHudSmoke") >= 0;
            survivalSequenceMode = Array.IndexOf(arguments, "-ascentMainSurvivalSequenceSmoke") >= 0;
            runeHudMode = Array.IndexOf(arguments, "-ascentMainRuneHudSmoke") >= 0;
            damageMode = Array.IndexOf(arguments, "-ascentMainDamageSmoke") >= 0;
            // Scope assignments run in order and later ones overwrite earlier ones. For example,
            // with both the damage and rune HUD switches, the report scope ends as the rune HUD
            // text at the end of Begin.
            if(damageMode) report.scope="Main player routed inputs against stationary real Chaser; fixed 60 Hz; offline";
            areaMode = Array.IndexOf(arguments, "-ascentMainAreaSmoke") >= 0;
            if(areaMode) report.scope="Main player multi-target basic cleave and radial skills; stationary Chasers; fixed 60 Hz; offline";
            liveMode = Array.IndexOf(arguments, "-ascentMainLiveCombatSmoke") >= 0;
            if(liveMode) report.scope="Main player hit recovery against moving attacking Chaser AI; 1000 enemy HP; fixed 60 Hz; offline";
            survivalMode = Array.IndexOf(arguments, "-ascentMainSurvivalSmoke") >= 0;
            if(survivalMode) report.scope="Three real Chaser AI at arena edge: concurrent dash blocks, cumulative damage, solo down/wipe input lock; synthetic devices; fixed 60 Hz; memory-only offline";
            rescueMode = Array.IndexOf(arguments, "-ascentMainRescueSmoke") >= 0;
            if(rescueMode) report.scope="Staged local companion rescue: real Chaser downing, enemy paused during AI rescue, fresh forced-target Chaser on revive; synthetic input; fixed 60 Hz; memory-only";
            rescueHandoffMode = Array.IndexOf(arguments, "-ascentMainRescueHandoffSmoke") >= 0;
            if(rescueHandoffMode) report.scope="Staged local AI rescue interruption/resume/handoff; actual forced-target Chaser attacks; first rescuer lowered to 1 percent HP for lethal fixture; fixed 60 Hz; memory-only";
            rescueTerminalMode = Array.IndexOf(arguments, "-ascentMainRescueTerminalSmoke") >= 0;
            if(rescueTerminalMode) report.scope="Local rescue terminal boundaries: actual enemy downing, 0.12 second bleedout fixture or 1 percent rescuer HP lethal fixture; injected late revive callbacks; fixed 60 Hz; memory-only";
            restartMode = Array.IndexOf(arguments, "-ascentMainRestartCombatSmoke") >= 0;
            if(restartMode) report.scope="Actual RestartRun/SelectHero after real AI downing and shortened bleedout; normal intro and generated actors; one retained live Chaser, staged companion AI; synthetic input; fixed 60 Hz; memory-only";
            roomInputMode = Array.IndexOf(arguments, "-ascentMainRoomInputSmoke") >= 0;
            if(roomInputMode) report.scope="Actual room-one scripted kills, route/blessing selection and room-two transition; synthetic keyboard/gamepad/virtual input; UI navigation disabled; generated enemy AI frozen; fixed 60 Hz; memory-only offline";
            blessingUiMode = Array.IndexOf(arguments, "-ascentMainBlessingUiSmoke") >= 0;
            if(blessingUiMode) report.scope="Real uGUI InputSystem navigation and Enter/gamepad South submit held across room transition; all three blessing positions and roles; scripted first-room clear; synthetic devices, frozen AI, fixed 60 Hz, memory-only offline";
            roleSwitchMode = Array.IndexOf(arguments, "-ascentMainRoleSwitchSmoke") >= 0;
            roleResumeMode = Array.IndexOf(arguments, "-ascentMainRoleResumeSmoke") >= 0;
            // Role resume forces role switch, which in turn forces blessingUiMode, so all three
            // are run by BlessingUiSteps unless an earlier branch in Steps matches.
            if(roleResumeMode)roleSwitchMode = true;
            if(roleSwitchMode)
            {
                blessingUiMode=true;
                report.scope="Real role-switch UI then blessing navigation/submit and next-room attack; cyclic role changes on keyboard/gamepad; player 60 percent health and common blessing fixture, companion 42 percent or downed; scripted first-room clear, frozen AI, fixed 60 Hz, memory-only offline";
            }
            if(roleResumeMode)report.scope = "Real role-switch UI, JSON checkpoint roundtrip in memory, RestartRun then ContinueCheckpoint, real menu submit, routed player rescue of restored downed companion and skill damage; synthetic devices, frozen AI, fixed 60 Hz; no disk/relaunch certification";
            if(pivotCombatMode)report.scope="Routed pivot/attack/buffer/dash, stationary real damage target, injected TakeDamage during/after immunity and attack windup, downed input discard and scripted production revive; keyboard/gamepad/virtual, fixed 60 Hz, memory-only offline";
            report.platform=Application.platform.ToString();
            report.buildGuid=Application.buildGUID;
            if(survivalHudMode)report.scope="Production TakeDamage with scripted defense/dash/lethal fixtures and authoritative feedback injection; Korean health-loss HUD, raw damage contract and rendered fit; three roles, fixed 60 Hz, memory-only offline";
            report.startedUtc=DateTime.UtcNow.ToString("O");
            report.inMemory=true;
            if(survivalSequenceMode) report.scope="Injected production survival/rune feedback, real Mac HUD replacement, expiry and exclusive rune priority; three roles, memory-only offline; not network transport or physical input";
            if(runeHudMode) report.scope="Injected production rune feedback, Korean hit/dodge/clear/intercept HUD, all target/resolver roles and unknown ally; actual requested 1920/1280/960 window sizes, memory-only offline; no network certification";
            // The "N" format gives 32 hex digits with no hyphens.
            output=Path.Combine(DevelopmentStorageScope.PersistentPath,"main-combat-"+Guid.NewGuid().ToString("N")+".json");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            // The nested ternary groups to the right, giving 300 s for survival, rescue, restart,
            // room or blessing modes (and so role switch), otherwise 150 s for live or pivot,
            // otherwise 90 s. For example, pivot alone gives 150 s, and pivot with rescue gives
            // 300 s.
            deadline=Time.realtimeSinceStartup+(survivalMode||rescueMode||rescueHandoffMode||rescueTerminalMode||restartMode||roomInputMode||blessingUiMode?300:liveMode||pivotCombatMode?150:90);
            // Logged then counts errors for the rest of the run, so error logs from the game under
            // test add to the report.
            Application.logMessageReceived+=Logged;
            // Run's first step waits one frame before any setup.
            StartCoroutine(Run());
        }
        void Update()
        {if(!complete&&Time.realtimeSinceStartup>deadline)Finish("Watchdog timeout");}
        void Logged(string text,string stack,LogType type)
        {if(type==LogType.Error||type==LogType.Exception||type==LogType.Assert)report.errors++;}
        IEnumerator Run()
        {
            // C# cannot yield inside a try that has a catch. MoveNext is therefore wrapped on its
            // own and Current is yielded outside the try. Nested scenarios are pumped by hand in
            // Steps, so their exceptions also surface here.
            var steps=Steps();
            // Also stops when something else sets complete, such as the watchdog, at the next
            // resume.
            while(!complete)
            {
                bool more;
                try{more=steps.MoveNext();}catch(Exception exception){Finish(exception.Message);yield break;}
                if(!more){Finish(null);yield break;}
                yield return steps.Current;
            }
        }
        /// <summary>
        /// Action 0 is attack, 1 is dash, and any other value is skill. On keyboard these are
        /// Space, LeftShift and E; on gamepad South, East and West. Releasing a virtual input does
        /// nothing, because the virtual queue calls are one-shot presses.
        /// </summary>
        void Button(int mode,int action,bool held)
        {
            if(mode==0)
            {
                // A queued KeyboardState replaces the whole device state. Pressing one key
                // therefore releases any other key, including a movement key set by Direction, and
                // the default state releases every key.
                var state=held?new KeyboardState(action==0?Key.Space:action==1?Key.LeftShift:Key.E):default(KeyboardState);
                InputSystem.QueueStateEvent(keyboard,state);
            }
            else if(mode==1)
            {
                var neutral=default(GamepadState);
                // The neutral state also zeroes the left stick, so any button event clears stick
                // movement set by Direction.
                var state=held?neutral.WithButton(action==0?GamepadButton.South:action==1?GamepadButton.East:GamepadButton.West,true):neutral;
                InputSystem.QueueStateEvent(gamepad,state);
            }
            else if(held)
            {
                if(action==0)player.QueueVirtualAttack();else if(action==1)player.QueueVirtualDash();else player.QueueVirtualSkill();
            }
        }
        IEnumerator Steps()
        {
            // Waits one frame so the scene's objects finish starting before they are looked up and
            // changed.
            yield return null;
            var panelSupport=FindFirstObjectByType<PcGamepadSupport>();
            // Turns off gamepad panel support if present and clears the UI combat block, so combat
            // presses reach the player rather than panel navigation.
            if(panelSupport!=null)panelSupport.enabled=false;
            PcGamepadSupport.SetUiCombatBlocked(false);
            originalSettings=InputSystem.settings;
            // Instantiate clones the settings asset, so the original object is not changed.
            // IgnoreFocus and runInBackground keep synthetic input and frames flowing when the
            // window is not focused.
            probeSettings=Instantiate(originalSettings);
            probeSettings.backgroundBehavior=InputSettings.BackgroundBehavior.IgnoreFocus;
            InputSystem.settings=probeSettings;
            Application.runInBackground=true;
            keyboard=InputSystem.AddDevice<Keyboard>("Main Combat Probe Keyboard");
            gamepad=InputSystem.AddDevice<Gamepad>("Main Combat Probe Gamepad");
            // Points the input router at the probe's devices, so routed input comes only from
            // queued state.
            AscentInputRouter.DevelopmentUseCombatDevices(keyboard,gamepad);
            player.enabled=true;
            Time.timeScale=1;
            // captureDeltaTime makes each frame advance game time by exactly 1/60 s, however long
            // it takes in real time. Frame counts below are therefore game time, e.g. 90 frames
            // equals 1.5 s.
            Time.captureDeltaTime=1f/60f;
            // Command-line scenarios are checked before the mode flags, and the first match wins.
            // Each sub-iterator is pumped with MoveNext in place, so its exceptions reach Run's
            // catch.
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentMainMeleeCrowdingSmoke")>=0)
            {
                report.scope="Three staged Chasers, selected target occlusion/real melee windup/clear sight; frozen camera and captured warning poses; three roles, 1280/960 Mac, offline memory-only";
                var crowdingSteps=MeleeCrowdingSteps();
                while(crowdingSteps.MoveNext())yield return crowdingSteps.Current;
                yield break;
            }
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentMainRevivePauseSmoke")>=0)
            {
                report.scope="Production solo pause/resume menu during early/ending revive protection; synthetic combat inputs, suppressed UI navigation, real action recovery; three roles, fixed 60 Hz, memory-only Mac";
                // Replaces Begin's deadline with 180 s from now, counted from this point rather
                // than from launch.
                deadline=Time.realtimeSinceStartup+180;
                var pauseSteps=RevivePauseSteps();
                while(pauseSteps.MoveNext())yield return pauseSteps.Current;
                yield break;
            }
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentMainRevivePressureSmoke")>=0)
            {
                report.scope="Two live forced-target Chaser AIs, scripted down/revive, routed escape dash, natural protection expiry and pursuit/re-hit; three roles and synthetic keyboard/gamepad/virtual; fixed 60 Hz, offline memory-only";
                deadline=Time.realtimeSinceStartup+180;
                var pressureSteps=RevivePressureSteps();
                while(pressureSteps.MoveNext())yield return pressureSteps.Current;
                yield break;
            }
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentMainReviveResumeSmoke")>=0)
            {
                report.scope="Production down/revive, immediate routed movement/dash/late-dash skill and actual stationary target damage; aura tracking/expiry; three roles, synthetic keyboard/gamepad/virtual, fixed 60 Hz, offline memory-only";
                var resumeSteps=ReviveResumeCase();
                while(resumeSteps.MoveNext())yield return resumeSteps.Current;
                yield break;
            }
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentMainStatusReadabilitySmoke")>=0)
            {
                report.scope="Actual Mac viewport and combat HUD layout with injected normal/protection/downed text; frozen gameplay; no network or hardware input certification";
                var statusSteps=StatusReadabilitySteps();
                while(statusSteps.MoveNext())yield return statusSteps.Current;
                yield break;
            }
            if(TesterDiagnostics.ConsentSmokeMode)
            {
                report.scope = "In-game consent UI with synthetic mouse/gamepad submit; isolated diagnostic files and upload queue, HTTP worker disabled; no server or Windows certification";
                var consentSteps = ConsentSteps();
                while(consentSteps.MoveNext())yield return consentSteps.Current;
                yield break;
            }
            if(runeHudMode)
            {
                var runeSteps=RuneHudSteps();
                while(runeSteps.MoveNext())yield return runeSteps.Current;
                yield break;
            }
            if(survivalSequenceMode)
            {var sequenceSteps=SurvivalSequenceSteps();while(sequenceSteps.MoveNext())yield return sequenceSteps.Current;yield break;}
            if(survivalHudMode)
            {
                var hudSteps=SurvivalHudSteps();
                while(hudSteps.MoveNext())yield return hudSteps.Current;
                yield break;
            }
            if(pivotCombatMode)
            {
                var pivotSteps=PivotCombatSteps();
                while(pivotSteps.MoveNext())yield return pivotSteps.Current;
                yield break;
            }
            // Also covers role switch and role resume, since Begin forces blessingUiMode for both.
            if(blessingUiMode)
            {
                var uiSteps=BlessingUiSteps();
                while(uiSteps.MoveNext())yield return uiSteps.Current;
                yield break;
            }
            if(roomInputMode)
            {
                var roomSteps=RoomInputSteps();
                while(roomSteps.MoveNext())yield return roomSteps.Current;
                yield break;
            }
            if(restartMode)
            {
                var restartSteps=RestartSteps();
                while(restartSteps.MoveNext())yield return restartSteps.Current;
                yield break;
            }
            if(rescueTerminalMode)
            {
                var terminalSteps=RescueTerminalSteps();
                while(terminalSteps.MoveNext())yield return terminalSteps.Current;
                yield break;
            }
            if(rescueHandoffMode)
            {
                var handoffSteps=RescueHandoffSteps();
                while(handoffSteps.MoveNext())yield return handoffSteps.Current;
                yield break;
            }
            if(rescueMode)
            {
                var rescueSteps=RescueSteps();
                while(rescueSteps.MoveNext())yield return rescueSteps.Current;
                yield break;
            }
            if(survivalMode)
            {
                var survivalSteps=SurvivalSteps();
                while(survivalSteps.MoveNext())yield return survivalSteps.Current;
                yield break;
            }
            if(liveMode)
            {
                var liveSteps=LiveSteps();
                while(liveSteps.MoveNext())yield return liveSteps.Current;
                yield break;
            }
            if(areaMode)
            {
                var areaSteps=AreaSteps();
                while(areaSteps.MoveNext())yield return areaSteps.Current;
                yield break;
            }
            if(damageMode)
            {
                var damageSteps=DamageSteps();
                while(damageSteps.MoveNext())yield return damageSteps.Current;
                yield break;
            }
            // Default sweep of 3 roles by 3 input modes gives nine labelled passes, each checking
            // attack, dash-cancel, skill buffering, cooldown and UI handoff.
            foreach(var role in new[]{HeroRoleId.Bram,HeroRoleId.Lumi,HeroRoleId.Nox})
                for(int mode=0;mode<3;mode++)
                {
                    var label=role+"/"+new[]{"keyboard","gamepad","virtual"}[mode];
                    // Resetting the run before each pass lets the exact counts below
                    // (AttacksUsed==1, SkillsUsed==1) refer to this pass alone.
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    yield return null;
                    Button(mode,0,true);
                    yield return null;
                    Button(mode,0,false);
                    // The press frame has already been processed by the player. The release is
                    // only queued, so the attack count is read after one update.
                    Check(player.AttacksUsed==1,label+": attack accepted by PlayerHero.Update");
                    // Waits up to 90 frames (1.5 s) for the cancel window, then checks again so a
                    // timeout fails with this label.
                    for(int i=0;i<90&&!player.CanDashCancelAttack;i++)yield return null;
                    Check(player.CanDashCancelAttack,label+": dash cancel window available");
                    Button(mode,1,true);
                    yield return null;
                    Button(mode,1,false);
                    Check(player.DashesUsed==1&&player.IsDashing,label+": dash accepted");
                    // Waits until dash travel left is at most .07 (or 30 frames pass), so the
                    // skill press lands late in the dash.
                    for(int i=0;i<30&&player.DevelopmentDashTravelRemaining>.07f;i++)yield return null;
                    Check(player.IsDashing,label+": skill press inside final dash window");
                    Button(mode,2,true);
                    yield return null;
                    Button(mode,2,false);
                    // Gives the buffered skill up to 60 frames to cast once the dash ends.
                    for(int i=0;i<60&&player.SkillsUsed==0;i++)yield return null;
                    Check(player.SkillsUsed==1,label+": late dash skill survives until dash ends");
                    // 75 idle frames prove the dash ended and the buffered skill did not fire a
                    // second time.
                    for(int i=0;i<75;i++)yield return null;
                    Check(!player.IsDashing&&player.SkillsUsed==1,label+": no stuck dash or skill replay");
                    Button(mode,0,true);
                    yield return null;
                    Button(mode,0,false);
                    Check(player.AttacksUsed==2,label+": attack resumes after skill recovery");
                    for(int i=0;i<45;i++)yield return null;
                    // After 45 recovery frames, 12 frames of rightward virtual movement must carry
                    // the player more than 0.2 units.
                    var before=player.transform.position;
                    player.SetVirtualMove(Vector2.right);
                    for(int i=0;i<12;i++)yield return null;
                    player.SetVirtualMove(Vector2.zero);
                    Check(Vector3.Distance(before,player.transform.position)>.2f,label+": movement resumes");
                    // Second dash while the skill is still cooling down. The late press must not
                    // be buffered, and 20 frames later the count is still 1.
                    Button(mode,1,true);yield return null;Button(mode,1,false);
                    for(int i=0;i<30&&player.DevelopmentDashTravelRemaining>.07f;i++)yield return null;
                    Check(player.IsDashing&&player.SkillCooldownRemaining>0,label+": cooldown dash test primed");
                    Button(mode,2,true);yield return null;Button(mode,2,false);
                    Check(!player.DevelopmentSkillAfterDashQueued,label+": cooldown rejects skill buffer");
                    for(int i=0;i<20;i++)yield return null;
                    Check(player.SkillsUsed==1,label+": cooldown press does not replay");
                    // Fresh run with the skill pressed on the frame right after the dash starts.
                    // After 25 frames there must be no cast, so an early press expires instead of
                    // buffering.
                    player.ResetRun(HeroRoleCatalog.Get(role));yield return null;
                    Button(mode,1,true);yield return null;Button(mode,1,false);
                    Button(mode,2,true);yield return null;Button(mode,2,false);
                    for(int i=0;i<25;i++)yield return null;
                    Check(player.SkillsUsed==0,label+": early dash press expires without cast");
                    // Fresh run with a late press that is buffered. Blocking UI combat must drop
                    // it at once, and after 3 blocked frames plus 25 more, no skill may appear.
                    player.ResetRun(HeroRoleCatalog.Get(role));yield return null;
                    Button(mode,1,true);yield return null;Button(mode,1,false);
                    for(int i=0;i<30&&player.DevelopmentDashTravelRemaining>.07f;i++)yield return null;
                    Button(mode,2,true);yield return null;Button(mode,2,false);
                    Check(player.DevelopmentSkillAfterDashQueued,label+": pending skill before UI handoff");
                    PcGamepadSupport.SetUiCombatBlocked(true);
                    Check(!player.DevelopmentSkillAfterDashQueued,label+": UI handoff discards pending skill");
                    for(int i=0;i<3;i++)yield return null;PcGamepadSupport.SetUiCombatBlocked(false);
                    for(int i=0;i<25;i++)yield return null;
                    Check(!player.IsDashing&&player.SkillsUsed==0,label+": UI return has no ghost skill");
                }
        }
        void Direction(int mode,Vector2 value)
        {
            // Keyboard movement uses only the sign of x, mapped to D or A. y and magnitude are
            // dropped, and x equal to 0 sends an empty state that releases all keys.
            if(mode==0)InputSystem.QueueStateEvent(keyboard,value.x!=0?new KeyboardState(value.x>0?Key.D:Key.A):default(KeyboardState));
            else if(mode==1)InputSystem.QueueStateEvent(gamepad,new GamepadState{leftStick=value});
            else player.SetVirtualMove(value);
        }
        IEnumerator StatusReadabilitySteps()
        {
            var ui=FindFirstObjectByType<AscentRuntimeUi>();
            var commandLocaleReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCombatCommandLocaleReview") >= 0;
            // Screenshots go to a StatusReadability folder under persistent storage, named by
            // viewport and state.
            var captures=Path.Combine(DevelopmentStorageScope.PersistentPath,"StatusReadability");
            Directory.CreateDirectory(captures);
            player.ResetRun(HeroRoleCatalog.Get(HeroRoleId.Bram));
            // Three windowed sizes. After one realtime second, the actual Screen size must match
            // the request.
            foreach(var size in new[]{new Vector2Int(1920,1080),new Vector2Int(1280,720),new Vector2Int(960,540)})
            {
                Screen.SetResolution(size.x,size.y,FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(1);
                Check(Screen.width==size.x&&Screen.height==size.y,
                    "actual status viewport "+size);
                // The UI component is disabled while previews are injected and re-enabled at the
                // end of each size.
                ui.enabled=false;
                for(int state=0;state<3;state++)
                {
                    // Three preview states per size, each checked for font size, bounds, glyphs
                    // and then captured.
                    ui.DevelopmentPreviewStatusReadability(state);
                    // ForceUpdateCanvases rebuilds layout now, and WaitForEndOfFrame waits for
                    // rendering, so the measurements and screenshot see the new text.
                    Canvas.ForceUpdateCanvases();
                    yield return new WaitForEndOfFrame();
                    Check(ui.DevelopmentCriticalStatusReadable,
                        "health >=16px and ability/event >=14px "+size+"/"+state);
                    var ok=ui.DevelopmentCombatStatusTextFits(out int clipped);
                    Check(ok,"status text/panel bounds and no overlaps "+size+"/"+state+" errors="+clipped);
                    // The locale review switch replaces the Korean-only glyph check with a
                    // rendered-glyph check and adds the command locale samples below.
                    if(commandLocaleReview)
                    {
                        var glyphsReady=ui.DevelopmentCombatStatusRenderedGlyphsReady(out var glyphDetail);
                        Check(glyphsReady,"rendered locale glyphs "+size+"/"+state+" "+glyphDetail);
                    }
                    else
                    {
                        var koreanReady=ui.DevelopmentCombatKoreanGlyphsReady();
                        Check(koreanReady,"Korean glyphs "+size+"/"+state);
                    }
                    ScreenCapture.CaptureScreenshot(
                        Path.Combine(captures,size.x+"x"+size.y+"-"+state+".png"));
                    // Two frames pass after each capture request before the next preview replaces
                    // the screen.
                    yield return null;
                    yield return null;
                }
                if(commandLocaleReview)
                {
                    // One check and one log line per sample. The sample array's length is read
                    // again on each iteration.
                    for(int sample=0;sample<AscentRuntimeUi.DevelopmentCombatCommandLocaleSamples().Length;sample++)
                    {
                        ui.DevelopmentPreviewCombatCommandLocale(sample);
                        Canvas.ForceUpdateCanvases();
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var localeReady = ui.DevelopmentCombatCommandLocaleReady(
                            sample,out var detail);
                        Check(localeReady,
                            "conditional combat command locale "+size+"/"+sample+" "+detail);
                        Debug.Log(string.Format("[CombatCommandLocaleActual] viewport={0}x{1} {2}",
                            Screen.width,Screen.height,detail));
                        // Only these sample indices also get a screenshot, followed by two frames.
                        if(sample==4||sample==6||sample==10||sample==11||sample==12
                            ||sample==13||sample==22||sample==24)
                        {
                            ScreenCapture.CaptureScreenshot(
                                Path.Combine(captures,string.Format("{0}x{1}-command-{2}.png",
                                    size.x,size.y,sample)));
                            yield return null;
                            yield return null;
                        }
                    }
                }
                // Re-enabled for one frame before the next window size is requested.
                ui.enabled=true;yield return null;
            }
        }
    }
}
