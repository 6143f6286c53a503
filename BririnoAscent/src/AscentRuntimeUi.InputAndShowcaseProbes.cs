/*
 * Development-only coroutines that drive the runtime UI through scripted menu, controller and
 * showcase scenarios and report pass or fail through a completed callback. Each public probe
 * reports false at once when its preconditions fail. Most probes record the device filter,
 * controller notice, counters, menus or selection they will touch, and put them back in a finally
 * block, so a run that throws or is stopped leaves the UI as it found it. Steps are separated by
 * frame yields or realtime waits so UI and input updates land before each check. The overall
 * result needs every sub-check to pass and, where counted, an exact number of cases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Opens and closes settings, then the pause menu, queuing virtual actions right after each
        /// close, and checks the player's attack, dash and skill counts against the snapshot taken
        /// before. The result is true only when all five flags hold. Nothing is restored afterward.
        /// </summary>
        public IEnumerator DevelopmentProbeMenuCombatHandoff(Action<bool> completed)
        {
            bool opened = false;
            bool closed = false;
            bool settingsDiscarded = false;
            bool resumed = false;
            bool resumeDiscarded = false;
            // The toggles below assume the run starts unpaused with settings hidden, so any other
            // starting state reports false instead of inverting the sequence.
            if (!DevelopmentStorageScope.RunLoopValidation || settingsVisible || game == null || game.IsPaused || HasActiveNetworkSession()) {
                completed(false); yield break;
            }
            // Baseline counts that VirtualActionCountsMatch compares against after each close.
            var expedition = (attacks: game.Player.AttacksUsed, dashes: game.Player.DashesUsed, skills: game.Player.SkillsUsed);
            ToggleSettings(); opened = game.IsPaused && PcGamepadSupport.IsUiCombatBlocked;
            // One frame lets the opened state take effect before it is closed again.
            yield return null;
            // Actions are queued in the same frame as the close, while the close is still expected
            // to report combat as suppressed.
            ToggleSettings(); QueueVirtualActions();
            closed = !game.IsPaused && !PcGamepadSupport.IsUiCombatBlocked && PcGamepadSupport.IsCombatSuppressed;
            // Realtime waits keep running even if timeScale is zero, giving the queued actions 0.1
            // s to be handled before the counts are compared.
            yield return new WaitForSecondsRealtime(0.1f);
            settingsDiscarded = VirtualActionCountsMatch(expedition.attacks, expedition.dashes, expedition.skills);
            // The same open, close and queue cycle, this time through the pause menu.
            TogglePauseMenu();
            yield return null;
            TogglePauseMenu(); QueueVirtualActions(); resumed = !game.IsPaused && PcGamepadSupport.IsCombatSuppressed;
            yield return new WaitForSecondsRealtime(0.1f);
            resumeDiscarded = VirtualActionCountsMatch(expedition.attacks, expedition.dashes, expedition.skills);
            Debug.Log($"[MenuCombatHandoff] opened={opened} closed={closed} settingsDiscarded={settingsDiscarded} resumed={resumed} resumeDiscarded={resumeDiscarded} hardwareInput=False");
            completed(opened && closed && settingsDiscarded && resumed && resumeDiscarded);
        }
        /// <summary>
        /// Snapshots the UI module's device filter, selection, rebind profile, connection panel
        /// text and timers and the disconnect and reconnect counters, then runs
        /// DevicePresentationProbe inside resetAllBindingsHold's confirmation probe. The finally
        /// block restores all of it.
        /// </summary>
        public IEnumerator DevelopmentProbeSettingsReconnect(Action<bool> completed)
        {
            var module=EventSystem.current==null?null:EventSystem.current.GetComponent<InputSystemUIInputModule>();
            if(!DevelopmentStorageScope.RunLoopValidation||settingsVisible||game==null||game.IsPaused||module==null||module.actionsAsset==null||HasActiveNetworkSession()){completed(false);yield break;}
            // The filter is held as a nullable so that a null filter is put back as null.
            ReadOnlyArray<InputDevice>? original=module.actionsAsset.devices;GameObject selected=EventSystem.current.currentSelectedGameObject;bool profile=rebindProfileGamepad;
            int switches=SettingsRebindProfileSwitches;bool panelVisible=controllerConnectionPanel.gameObject.activeSelf;string title=controllerConnectionTitleText.text,body=controllerConnectionBodyText.text;
            float visibleUntil=controllerConnectionVisibleUntil; bool acknowledged=controllerFallbackAcknowledged,noticeConnected=controllerNoticeConnected; int disconnects=ControllerDisconnectPresentations,reconnects=ControllerReconnectPresentations;
            bool pausedByDisconnect=ControllerDisconnectPausedGame,passed=false;int confirmations=0;
            // Both lambdas capture locals, so the nested probe's result reaches passed without
            // further plumbing.
            Action confirmation=()=>confirmations++; System.Func<IEnumerator>action=()=>DevicePresentationProbe(module,result=>passed=result);
            try{
            // This wrapper encloses the one started by DevicePresentationProbe, so its
            // confirmation hook stays in place for the whole inner run.
            yield return resetAllBindingsHold.DevelopmentWithConfirmationProbe(confirmation,action);
            }finally{
            // Settings are closed and the game unpaused only when the probe left them that way, so
            // a clean run does not toggle them back open.
            module.actionsAsset.devices=original;RestoreReconnectNavigation();if(settingsVisible)ToggleSettings();if(game.IsPaused)game.TogglePause();
            rebindProfileGamepad=profile;SettingsRebindProfileSwitches=switches;RefreshRebindLabels();reconnectResumeDevice=null;reconnectResumeNeedsNeutral=false;controllerConnectionPanel.gameObject.SetActive(panelVisible);
            controllerConnectionTitleText.text=title;controllerConnectionBodyText.text=body;controllerConnectionVisibleUntil=visibleUntil;controllerFallbackAcknowledged=acknowledged;controllerNoticeConnected=noticeConnected;
            // Clears whatever transient input the probe left on the player.
            ControllerDisconnectPresentations=disconnects;ControllerReconnectPresentations=reconnects;ControllerDisconnectPausedGame=pausedByDisconnect;game.Player.ClearTransientInput();
            // Selection is restored after the menus and the connection panel are back in their
            // saved state.
            EventSystem.current.SetSelectedGameObject(selected);
            }
            // Reported only after the finally block has run, so callers see restored state. If the
            // coroutine is stopped early, completed is never called.
            completed(passed);
        }
        /// <summary>
        /// Runs the settings reconnect cases on routed devices. The probe counts the reset-all
        /// confirmations it checks itself, so its own interception sits inside the caller's for
        /// the length of the run.
        /// </summary>
        private IEnumerator DevicePresentationProbe(InputSystemUIInputModule module, Action<bool> report)
        {
            // The probe object holds the module and this UI. Its Run is the action, and its
            // CountConfirmation is the hook, for the inner wrapper.
            var probe = new SettingsReconnectProbe { module = module, ui = this };
            yield return resetAllBindingsHold.DevelopmentWithConfirmationProbe(probe.CountConfirmation, probe.Run);
            // Reads the probe's verdict only after the wrapped run has finished.
            report(probe.passed);
        }
        /// <summary>
        /// Unplugs and replugs a routed gamepad through the reconnect-resume cycles. The device
        /// filter, notice, counters, menus and selection it changes are put back whether it
        /// passes, fails or is stopped early.
        /// </summary>
        public IEnumerator DevelopmentProbeReconnectResume(Action<bool> completed)
        {
            var module = EventSystem.current == null ? null : EventSystem.current.GetComponent<InputSystemUIInputModule>();
            if (!DevelopmentStorageScope.RunLoopValidation || settingsVisible || game == null || game.IsPaused || module == null || module.actionsAsset == null || HasActiveNetworkSession())
            {
                completed(false);
                yield break;
            }
            // Snapshots the module filter, selection and controller notice state that the routed
            // gamepad cycles change.
            ReadOnlyArray<InputDevice>? original = module.actionsAsset.devices;
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            bool panelVisible = controllerConnectionPanel.gameObject.activeSelf;
            string title = controllerConnectionTitleText.text, body = controllerConnectionBodyText.text;
            float visibleUntil = controllerConnectionVisibleUntil;
            bool acknowledged = controllerFallbackAcknowledged, noticeConnected = controllerNoticeConnected;
            int disconnects = ControllerDisconnectPresentations, reconnects = ControllerReconnectPresentations;
            bool pausedByDisconnect = ControllerDisconnectPausedGame;
            // The probe keeps its own passed flag, which is read after the finally block.
            var probe = new PcGamepadViewProbe { module = module, ui = this };
            try
            {
                // PcGamepadView runs inside the router's routed revive device scope.
                yield return AscentInputRouter.DevelopmentWithRoutedReviveDevices(probe.PcGamepadView);
            }
            finally
            {
                module.actionsAsset.devices = original;
                RestoreReconnectNavigation();
                // Resume tracking is cleared before the menus are closed and the game is unpaused.
                reconnectResumeNeedsNeutral = false;
                reconnectResumeDevice = null;
                if (settingsVisible)
                    ToggleSettings();
                if (game.IsPaused)
                    game.TogglePause();
                game.Player.ClearTransientInput();
                controllerConnectionPanel.gameObject.SetActive(panelVisible);
                controllerConnectionTitleText.text = title;
                controllerConnectionBodyText.text = body;
                controllerConnectionVisibleUntil = visibleUntil;
                controllerFallbackAcknowledged = acknowledged;
                controllerNoticeConnected = noticeConnected;
                ControllerDisconnectPresentations = disconnects;
                ControllerReconnectPresentations = reconnects;
                ControllerDisconnectPausedGame = pausedByDisconnect;
                EventSystem.current.SetSelectedGameObject(selected);
            }
            // The verdict is read only after every field has been restored.
            completed(probe.passed);
        }
        /// <summary>
        /// Restarts the run, opens the showcase and runs the input owner cases with a keyboard and
        /// two routed gamepads. It passes only if exactly 12 cases report in and every one passes.
        /// </summary>
        public IEnumerator DevelopmentProbeShowcaseInputOwner(Action<bool> completed)
        {
            var module=EventSystem.current==null?null:EventSystem.current.GetComponent<InputSystemUIInputModule>();
            var support=UnityEngine.Object.FindFirstObjectByType<PcGamepadSupport>();
            if(!DevelopmentStorageScope.RunLoopValidation||game==null||module==null||module.actionsAsset==null||support==null||HasActiveNetworkSession()){completed(false);yield break;}
            ReadOnlyArray<InputDevice>? original=module.actionsAsset.devices;var role=showcaseRole;var cosmetic=showcaseCosmetic;
            // RestartRun, with a frame yielded afterward, puts a fresh run in place before the
            // showcase opens on top of it.
            bool passed=true;int cases=0;game.RestartRun();
            yield return null;
            OpenShowcase();
            yield return null;
            try{
            // Each case callback counts itself and ANDs its result into passed, so fewer than 12
            // reports fail even when each one passed.
            yield return AscentInputRouter.DevelopmentWithTwoRoutedGamepads((keyboard,one,secondPad)=>ShowcaseInputOwnerCases(keyboard,one,secondPad,module,support,result=>{cases++;passed&=result;}));
            }finally{
            // The role, cosmetic and view are reset and the showcase is closed. Selection goes to
            // the first hero button rather than to any earlier selection.
            module.actionsAsset.devices=original;SelectShowcaseRole(role);SelectShowcaseCosmetic(cosmetic);
            heroPreviewStage.ResetShowcaseView();CloseShowcase();game.Player.ClearTransientInput();
            EventSystem.current.SetSelectedGameObject(firstHeroButton.gameObject);
            }
            Debug.Log($"[ShowcaseInputOwnerSummary] cases={cases} passed={passed&&cases==12} syntheticDevices=True realUiUpdate=True commitExpedition=False");
            completed(passed&&cases==12);
        }
        /// <summary>
        /// At each of two windowed viewports, samples every role under every prompt scheme, then
        /// every role in lineup view with the Xbox prompt. The total is compared with a fixed 30.
        /// </summary>
        public IEnumerator DevelopmentCaptureShowcaseLayout(Action<bool> completed)
        {
            // A Null graphics device has nothing to render, so the capture reports false.
            if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null){completed(false);yield break;}
            int sourceWidth=Screen.width,sourceHeight=Screen.height;FullScreenMode sourceMode=Screen.fullScreenMode;
            // Captures go to a subfolder of the persistent path. CreateDirectory has no effect if
            // the folder already exists.
            string directory=Path.Combine(DevelopmentStorageScope.PersistentPath,"ShowcaseLayoutCaptures");Directory.CreateDirectory(directory);bool passed=true;int cases=0;
            Vector2Int[]viewports={new Vector2Int(1280,720),new Vector2Int(1920,1080)};
            try{
            for(int viewportIndex=0;viewportIndex<viewports.Length;viewportIndex++)
            {
                // After a resolution change, a 1 s realtime wait passes before the safe area is
                // reapplied.
                Vector2Int viewport=viewports[viewportIndex];Screen.SetResolution(viewport.x,viewport.y,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(1f);ApplySafeArea();
                foreach(HeroRoleDefinition role in HeroRoleCatalog.All)
                {
                    foreach(InputPromptScheme scheme in Enum.GetValues(typeof(InputPromptScheme)))
                    {
                        SelectShowcaseRole(role.Id);heroPreviewStage.ResetShowcaseView();heroPreviewStage.PlayShowcaseIdle();
                        // The hint text is set after the idle settles, then the canvases are
                        // rebuilt and the frame is allowed to finish, so the sample sees the final
                        // layout.
                        yield return new WaitForSecondsRealtime(0.2f);showcaseControlHintText.text=ShowcaseControlHint(scheme);Canvas.ForceUpdateCanvases();yield return new WaitForEndOfFrame();
                        CheckShowcaseLayoutSample($"{viewport.x}x{viewport.y}-{role.Id}-{scheme}",viewport,false,directory,ref cases,ref passed);
                        // The framing trace runs once per role and viewport, on the keyboard and
                        // mouse pass.
                        if(scheme==InputPromptScheme.KeyboardMouse)heroPreviewStage.DevelopmentTraceShowcaseFraming();
                    }
                }
                foreach(HeroRoleDefinition role in HeroRoleCatalog.All)
                {
                    // Lineup samples wait 0.4 s, twice as long as single-role samples.
                    SetShowcaseLineup(true);SelectLineupRole(role.Id);
                    yield return new WaitForSecondsRealtime(0.4f);showcaseControlHintText.text=ShowcaseControlHint(InputPromptScheme.Xbox);Canvas.ForceUpdateCanvases();yield return new WaitForEndOfFrame();
                    CheckShowcaseLayoutSample($"{viewport.x}x{viewport.y}-lineup-{role.Id}",viewport,true,directory,ref cases,ref passed);
                }
            }
            }finally{
            // Lineup is switched off rather than restored to its previous state. The window
            // returns to its original size and mode.
            SetShowcaseLineup(false);RefreshShowcaseControlHint(); Screen.SetResolution(sourceWidth,sourceHeight,sourceMode);
            }
            Debug.Log($"[ShowcaseLayoutSummary] samples={cases}/30 passed={passed&&cases==30} promptFixture=True actualRendering=True");completed(passed&&cases==30);
        }
        /// <summary>
        /// Frames every hero at the default view, then at both zoom limits while turning it a
        /// quarter at a time. The default view must pass the default fit and every turned view
        /// the safety fit; the role, lineup and view are put back afterwards.
        /// </summary>
        public IEnumerator DevelopmentProbeShowcaseFraming(Action<bool> completed)
        {
            // Framing is measured on the live stage, so the showcase must already be visible.
            if (heroPreviewStage == null || !showcaseVisible)
            {
                completed(false);
                yield break;
            }
            var role = showcaseRole;
            bool lineup = heroPreviewStage.ShowcaseLineupVisible;
            bool passed = true;
            int cases = 0;
            try
            {
                SetShowcaseLineup(false);
                foreach (HeroRoleDefinition definition in HeroRoleCatalog.All)
                {
                    SelectShowcaseRole(definition.Id);
                    heroPreviewStage.ResetShowcaseView();
                    yield return new WaitForSecondsRealtime(0.2f);
                    RecordShowcaseFramingCase($"{definition.Id}-default", heroPreviewStage.DevelopmentShowcaseDefaultFitReady, ref cases, ref passed);
                    foreach (float zoom in new[] { 0.5f, -0.5f })
                    {
                        // From the default 0.5 the half step reaches the near or far limit.
                        heroPreviewStage.ResetShowcaseView();
                        heroPreviewStage.ZoomShowcase(zoom);
                        // Four quarter turns cover all four sides and return to the starting
                        // angle. A frame passes before each safety fit check.
                        for (int turn = 1; turn <= 4; turn++)
                        {
                            heroPreviewStage.RotateShowcase(90f);
                            yield return null;
                            RecordShowcaseFramingCase($"{definition.Id}-{(zoom > 0f ? "near" : "far")}-{turn * 90}", heroPreviewStage.DevelopmentShowcaseSafetyFitReady, ref cases, ref passed);
                        }
                    }
                }
            }
            finally
            {
                heroPreviewStage.ResetShowcaseView();
                SelectShowcaseRole(role);
                SetShowcaseLineup(lineup);
            }
            // Each role adds 9 cases: one default view plus two zoom limits times four turns. With
            // 3 roles, for example, exactly 27 must be recorded.
            completed(passed && cases == HeroRoleCatalog.All.Count * 9);
        }
    }
}
