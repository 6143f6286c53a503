using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        private sealed partial class fw {
            public RemovalLifecycleScope eyk;
            public int confirmations;
            /// <summary>
            /// Each call builds a new enumerator at state 0 over this holder's scope and
            /// confirmation count.
            /// </summary>
            internal IEnumerator CancelConfirmationProbe () => new fx (0) {eyp=this};
            internal sealed partial class fx : IEnumerator<object>, IEnumerator, IDisposable {
                private int eyn;
                private object eyo;
                public fw eyp;
                public fx (int state) => eyn=state;
                void IDisposable.Dispose () {
                }
                /// <summary>
                /// Case numbers are resume points: each step queues pad state, stores the wait in
                /// the current value and returns true, so assertions run only after that wait has
                /// elapsed.
                /// </summary>
                bool IEnumerator.MoveNext () {
                    switch (eyn) {
                    case 0:
                        // The state is set to -1 before each step's work, so a step that throws
                        // never resumes, and a call after the last step returns false.
                        eyn=-1;
                        EventSystem.current.SetSelectedGameObject (eyp.eyk.owner.ui.resetBindingsButton.gameObject);
                        // The first pad holds South on the reset button, which starts the
                        // reset-all hold while the first pad still owns input.
                        InputSystem.QueueStateEvent (eyp.eyk.first, new GamepadState ().WithButton (GamepadButton.South));
                        eyo=new WaitForSecondsRealtime (.45f);
                        eyn=1;
                        return true;
                    case 1:
                        eyn=-1;
                        // After 0.45 s the hold must be past 0.2 but must not have confirmed yet,
                        // so a hold that confirms early fails here.
                        eyp.eyk.owner.StampValidation ("hold-starts-on-active-pad", eyp.eyk.owner.ui.resetAllBindingsHold.Progress>.2f && eyp.confirmations==0);
                        // A trigger value of 0.01 makes the second pad current without pressing
                        // anything; ownership must stay on the first pad.
                        InputSystem.QueueStateEvent (eyp.eyk.second, new GamepadState {leftTrigger=.01f});
                        eyo=new WaitForSecondsRealtime (.4f);
                        eyn=2;
                        return true;
                    case 2:
                        eyn=-1;
                        // The hold has now run about 0.85 s, so progress above 0.55 proves the
                        // spare pad's input neither reset nor paused it.
                        eyp.eyk.owner.StampValidation ("neutral-spare-does-not-cancel-hold", Gamepad.current==eyp.eyk.second && PcGamepadSupport.TrackedGamepadDeviceId==eyp.eyk.first.deviceId && eyp.eyk.owner.ui.resetAllBindingsHold.Progress>.55f && eyp.confirmations==0);
                        // Releasing both pads and waiting two frames ends the first hold before
                        // the ownership transfer is tested.
                        InputSystem.QueueStateEvent (eyp.eyk.first, new GamepadState ());
                        InputSystem.QueueStateEvent (eyp.eyk.second, new GamepadState ());
                        eyo=null;
                        eyn=3;
                        return true;
                    case 3:
                        eyn=-1;
                        eyo=null;
                        eyn=4;
                        return true;
                    case 4:
                        eyn=-1;
                        // The first pad holds for 0.8 s, then the second pad presses while the
                        // first is still held, which moves ownership in the middle of a hold.
                        InputSystem.QueueStateEvent (eyp.eyk.first, new GamepadState ().WithButton (GamepadButton.South));
                        eyo=new WaitForSecondsRealtime (.8f);
                        eyn=5;
                        return true;
                    case 5:
                        eyn=-1;
                        InputSystem.QueueStateEvent (eyp.eyk.second, new GamepadState ().WithButton (GamepadButton.South));
                        eyo=new WaitForSecondsRealtime (.45f);
                        eyn=6;
                        return true;
                    case 6:
                        eyn=-1;
                        // The 0.1 to 0.6 window after 0.45 s accepts only a hold that restarted
                        // from zero on the new owner. Carried-over progress from the first pad's
                        // 0.8 s would push it past 0.6 or confirm it.
                        eyp.eyk.owner.StampValidation ("hold-transfer-does-not-inherit-progress", PcGamepadSupport.TrackedGamepadDeviceId==eyp.eyk.second.deviceId && eyp.eyk.owner.ui.resetAllBindingsHold.Progress>.1f && eyp.eyk.owner.ui.resetAllBindingsHold.Progress<.6f && eyp.confirmations==0);
                        eyo=new WaitForSecondsRealtime (.9f);
                        eyn=7;
                        return true;
                    case 7:
                        eyn=-1;
                        // After 0.9 s more the new owner has held about 1.35 s. Exactly one
                        // confirmation and a zero progress value mean the hold fired once and then
                        // reset.
                        eyp.eyk.owner.StampValidation ("new-owner-full-hold-confirms-once", eyp.confirmations==1 && eyp.eyk.owner.ui.resetAllBindingsHold.Progress==0f);
                        InputSystem.QueueStateEvent (eyp.eyk.first, new GamepadState ());
                        InputSystem.QueueStateEvent (eyp.eyk.second, new GamepadState ());
                        eyo=null;
                        eyn=8;
                        return true;
                    case 8:
                        eyn=-1;
                        eyo=null;
                        eyn=9;
                        return true;
                    case 9:
                        eyn=-1;
                        return false;
                    default:
                        return false;
                    }
                }
                object IEnumerator<object>.Current => eyo;
                /// <summary>
                /// This is a one-shot coroutine, so it can only be run again by building a new
                /// instance.
                /// </summary>
                void IEnumerator.Reset () => throw new NotSupportedException ();
                object IEnumerator.Current => eyo;
            }
        }
        sealed class gj {
            public bool passed;
            public int cases;
            public InputSystemUIInputModule module;
            public PcGamepadSupport support;
            public AscentRuntimeUi ezd;
            /// <summary>
            /// The pass flag only ever goes from true to false, so a single failed case fails the
            /// whole run.
            /// </summary>
            internal void eze (string name, bool valid){passed &= valid;UnityEngine.Debug.Log($"[ShowcaseInputOwner] case={name} passed={valid} owner={PcGamepadSupport.TrackedGamepadDeviceId} current={Gamepad.current?.deviceId}");cases++;}
            internal IEnumerator ezf (Keyboard keyboard, Gamepad first, Gamepad second) {
                var pads=new gl {ezm=this, keyboard=keyboard, first=first, second=second};
                // Both keyboard and pads are passed on, but the observation wrapper is keyed to
                // the first pad, so the first pad starts as the owner.
                yield return PcGamepadSupport.DevelopmentWithObservedGamepad (pads.first, pads.RunCases);
            }
            internal void AcceptLayoutCapture (bool result) => passed &= result;
            internal void AcceptFramingSweep (bool result) => passed &= result;
        }
        /// <summary>
        /// Runs the showcase owner cases through a fresh closure and reports each case it counted
        /// with the closure's pass flag, which also carries the optional layout and framing runs.
        /// </summary>
        private IEnumerator ShowcaseInputOwnerCases (Keyboard keyboard, Gamepad first, Gamepad second, InputSystemUIInputModule module, PcGamepadSupport support, Action<bool> report) {
            var owner=new gj {passed=true, module=module, support=support, ezd=this};
            yield return owner.ezf (keyboard, first, second);
            for (int index=0; index<owner.cases; index++) report (owner.passed);
        }
        sealed partial class gl {
            public Keyboard keyboard;
            public Gamepad first, second;
            public gj ezm;
            internal IEnumerator RunCases () {
                // The module is limited to these three devices so that other attached hardware
                // cannot change the outcome of a case.
                ezm.module.actionsAsset.devices=new ReadOnlyArray<InputDevice> (new InputDevice[] {keyboard, first, second});
                ezm.support.enabled=true;
                // The finally block turns support off again even if a case throws or the coroutine
                // is stopped early.
                try {
                        EventSystem.current.SetSelectedGameObject (ezm.ezd.showcaseCloseButton.gameObject);
                        var rotations=ezm.ezd.heroPreviewStage.ShowcaseRotations; var changes=ezm.ezd.heroPreviewStage.ShowcaseZoomChanges; yield return QueueOwnerAndSpareStates (first, second, new GamepadState {rightStick=new Vector2 (.7f,.6f)}); ezm.eze ("view-ignores-spare", PcGamepadSupport.ActiveGamepad==first && Gamepad.current==second && ezm.ezd.heroPreviewStage.ShowcaseRotations>rotations && ezm.ezd.heroPreviewStage.ShowcaseZoomChanges>changes); yield return Settle ();
                        rotations=ezm.ezd.heroPreviewStage.ShowcaseRotations; changes=ezm.ezd.heroPreviewStage.ShowcaseZoomChanges; yield return null; yield return null; ezm.eze ("neutral-stops-view", ezm.ezd.heroPreviewStage.ShowcaseRotations==rotations && ezm.ezd.heroPreviewStage.ShowcaseZoomChanges==changes);
                        var role=ezm.ezd.showcaseRole; var roleCommands=ezm.ezd.ShowcaseGamepadRoleCommands; yield return QueueOwnerAndSpareStates (first, second, new GamepadState ().WithButton (GamepadButton.RightShoulder)); ezm.eze ("role-ignores-spare", ezm.ezd.showcaseRole==(HeroRoleId)(((int)role+1)%HeroRoleCatalog.All.Count) && ezm.ezd.ShowcaseGamepadRoleCommands==roleCommands+1); yield return Settle ();
                        var cosmeticCommands=ezm.ezd.ShowcaseGamepadCosmeticCommands; yield return QueueOwnerAndSpareStates (first, second, new GamepadState ().WithButton (GamepadButton.DpadRight)); ezm.eze ("cosmetic-ignores-spare", ezm.ezd.ShowcaseGamepadCosmeticCommands==cosmeticCommands+1 && ezm.ezd.heroPreviewStage.ShowcaseCosmetic==ezm.ezd.showcaseCosmetic); yield return Settle ();
                        var attackCommands=ezm.ezd.ShowcaseGamepadActionCommands; var actionsPlayed=ezm.ezd.heroPreviewStage.ShowcaseActionsPlayed; yield return QueueOwnerAndSpareStates (first, second, new GamepadState ().WithButton (GamepadButton.West)); ezm.eze ("attack-ignores-spare", ezm.ezd.ShowcaseGamepadActionCommands==attackCommands+1 && ezm.ezd.heroPreviewStage.ShowcaseActionsPlayed==actionsPlayed+1); yield return Settle ();
						// The second pad sends a near-zero trigger so it can take ownership. The
						// held 0.8 right trigger from the first pad must not fire again across the
						// owner boundary.
						attackCommands=ezm.ezd.ShowcaseGamepadActionCommands; yield return QueueOwnerAndSpareStates (first, second, new GamepadState {rightTrigger=.8f}); ezm.eze ("skill-ignores-spare", ezm.ezd.ShowcaseGamepadActionCommands==attackCommands+1); InputSystem.QueueStateEvent (second, new GamepadState {leftTrigger=.02f}); yield return null; yield return null; // Prime the new owner; its first sample passes the owner boundary with the stale trigger.
                        // The second pad then presses its own trigger. That counts once, because
                        // edge detection is tracked per owner.
                        ezm.eze ("held-skill-once", ezm.ezd.ShowcaseGamepadActionCommands==attackCommands+1); InputSystem.QueueStateEvent (second, new GamepadState {rightTrigger=.8f}); yield return null; yield return null; // Same press, only once.
                        // Starting here the pads swap roles, and the second pad drives while the
                        // first is the spare.
                        ezm.eze ("new-owner-trigger-independent", PcGamepadSupport.ActiveGamepad==second && ezm.ezd.ShowcaseGamepadActionCommands==attackCommands+2); yield return Settle (); attackCommands=ezm.ezd.ShowcaseGamepadActionCommands; yield return QueueOwnerAndSpareStates (second, first, new GamepadState {leftTrigger=.8f}); ezm.eze ("dash-on-new-owner", ezm.ezd.ShowcaseGamepadActionCommands==attackCommands+1); yield return Settle ();
                        var lineupCommands=ezm.ezd.ShowcaseGamepadLineupCommands; yield return QueueOwnerAndSpareStates (second, first, new GamepadState ().WithButton (GamepadButton.Select)); ezm.eze ("lineup-ignores-spare", ezm.ezd.ShowcaseGamepadLineupCommands==lineupCommands+1 && ezm.ezd.heroPreviewStage.ShowcaseLineupVisible); yield return Settle ();
						// The run waits 1.2 s after the skip so a launch that fires late would
						// still show up. The preview must remain on hero choice with the showcase
						// still visible.
						ezm.ezd.SetShowcaseLineup (false); ezm.ezd.BeginShowcaseExpeditionConfirmation (false); var skips=ezm.ezd.ShowcaseConfirmationSkipRequests; yield return QueueOwnerAndSpareStates (second, first, new GamepadState ().WithButton (GamepadButton.South)); ezm.eze ("confirmation-skip",ezm.ezd.ShowcaseConfirmationSkipRequests==skips+1); yield return Settle (); yield return new WaitForSecondsRealtime (1.2f); ezm.eze ("preview-does-not-launch-expedition",!ezm.ezd.showcaseExpeditionConfirming&&ezm.ezd.game.ChoosingHero&&ezm.ezd.showcaseVisible); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseCollarCapture") >= 0) BramReviewedFaceRetirement.Report ("-ascentShowcaseCollarCapture"); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseGroomSparkle") >= 0) BramReviewedFaceRetirement.Report ("-ascentShowcaseGroomSparkle"); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseSkinLighting") >= 0) BramReviewedFaceRetirement.Report ("-ascentShowcaseSkinLighting"); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseLayoutCapture") >= 0) { yield return ezm.ezd.DevelopmentCaptureShowcaseLayout (ezm.AcceptLayoutCapture); } if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseFramingSweep") >= 0) { yield return ezm.ezd.DevelopmentProbeShowcaseFraming (ezm.AcceptFramingSweep); }
						// The graphics device check leaves out headless runs. The capture waits
						// for the end of the frame so the rendered frame is complete, and the
						// texture is destroyed after encoding so it does not stay in memory.
						if (SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null){string directory=Path.Combine (DevelopmentStorageScope.PersistentPath,"ShowcaseInputCaptures");Directory.CreateDirectory (directory);yield return new WaitForEndOfFrame ();var texture=ScreenCapture.CaptureScreenshotAsTexture ();if (texture!=null){File.WriteAllBytes (Path.Combine (directory,"owner-checked.png"),texture.EncodeToPNG());Destroy (texture);}}
                } finally { ezm.support.enabled=false; }
            }
            /// <summary>
            /// Each call builds a new enumerator starting at state 0, so every settle waits from
            /// the beginning.
            /// </summary>
            internal IEnumerator Settle () => new gn (0) {fag=this};
            internal sealed partial class gn : IEnumerator<object>, IEnumerator, IDisposable {
                private int fae;
                private object faf;
                public gl fag;
                public gn (int state) => fae=state;
                void IDisposable.Dispose () {
                }
                /// <summary>
                /// Both pads go back to neutral, then two frames pass so the release is processed
                /// and seen before the next case.
                /// </summary>
                bool IEnumerator.MoveNext () {
                    switch (fae) {
                    case 0:
                        fae=-1;
                        InputSystem.QueueStateEvent (fag.first, new GamepadState ());
                        InputSystem.QueueStateEvent (fag.second, new GamepadState ());
                        faf=null;
                        fae=1;
                        return true;
                    case 1:
                        fae=-1;
                        faf=null;
                        fae=2;
                        return true;
                    case 2:
                        fae=-1;
                        return false;
                    default:
                        return false;
                    }
                }
                object IEnumerator<object>.Current => faf;
                void IEnumerator.Reset () => throw new NotSupportedException ();
                object IEnumerator.Current => faf;
            }
        }
    }
}
