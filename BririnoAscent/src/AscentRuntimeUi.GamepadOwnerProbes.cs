/*
 * Drives two virtual gamepads through queued Input System state events to check that the tracked
 * owner pad alone drives the reset-bindings hold and the hero showcase, while a second "spare" pad
 * that becomes Gamepad.current is ignored. ResetHoldProbe's sequence and
 * ShowcaseOwnerCases.RunCases advance frame by frame or by real-time waits. After each queued
 * state they read counters or hold progress and stamp or record a named pass flag.
 * ShowcaseInputOwnerCases builds a ShowcaseInputOwnerRun, which runs RunCases inside
 * PcGamepadSupport.DevelopmentWithObservedGamepad for the first pad, so every recorded case folds
 * into one shared passed flag. The cases depend on their order: each reads counters left by the
 * one before, and most release both pads through Settle before the next.
 */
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
        private sealed partial class ResetHoldProbe {
            /// <summary>
            /// scope supplies the UI (through owner) and both pads; the checks expect first to be
            /// the tracked owner at the start and second to be the spare.
            /// </summary>
            public RemovalLifecycleScope scope;
            /// <summary>
            /// The sequence only reads this count: it must be 0 through the interrupted and
            /// transferred holds and exactly 1 after the new owner's full hold.
            /// </summary>
            public int confirmations;
            /// <summary>
            /// Each call builds a new enumerator at state 0 over this holder's scope and
            /// confirmation count.
            /// </summary>
            internal IEnumerator CancelConfirmationProbe () => new CancelConfirmationSequence (0) {hold=this};
            internal sealed partial class CancelConfirmationSequence : IEnumerator<object>, IEnumerator, IDisposable {
                /// <summary>
                /// Each case sets -1 while its step runs, then stores the next step (0 to 9) just
                /// before yielding; any other value falls to the default branch, so MoveNext keeps
                /// returning false once the run has ended.
                /// </summary>
                private int state;
                private object current;
                public ResetHoldProbe hold;
                public CancelConfirmationSequence (int initialState) => state=initialState;
                void IDisposable.Dispose () {
                }
                bool IEnumerator.MoveNext () {
                    switch (state) {
                    case 0:
                        state=-1;
                        // The reset button is selected before the South press; hold progress is
                        // read from resetAllBindingsHold in the later steps.
                        EventSystem.current.SetSelectedGameObject (hold.scope.owner.ui.resetBindingsButton.gameObject);
                        InputSystem.QueueStateEvent (hold.scope.first, new GamepadState ().WithButton (GamepadButton.South));
                        // Real-time waits keep the hold timing independent of Time.timeScale.
                        current=new WaitForSecondsRealtime (.45f);
                        state=1;
                        return true;
                    case 1:
                        state=-1;
                        // About 0.45 s into the first pad's hold, progress must exceed 0.2 with no
                        // confirmation yet.
                        hold.scope.owner.StampValidation ("hold-starts-on-active-pad", hold.scope.owner.ui.resetAllBindingsHold.Progress>.2f && hold.confirmations==0);
                        // A 0.01 left trigger makes the spare report input while staying next to
                        // neutral, so Gamepad.current can move to it.
                        InputSystem.QueueStateEvent (hold.scope.second, new GamepadState {leftTrigger=.01f});
                        current=new WaitForSecondsRealtime (.4f);
                        state=2;
                        return true;
                    case 2:
                        state=-1;
                        // About 0.85 s into the hold, the spare must be Gamepad.current while
                        // ownership stays with first, and progress must have kept rising past
                        // 0.55, showing the spare did not cancel the hold.
                        hold.scope.owner.StampValidation ("neutral-spare-does-not-cancel-hold", Gamepad.current==hold.scope.second && PcGamepadSupport.TrackedGamepadDeviceId==hold.scope.first.deviceId && hold.scope.owner.ui.resetAllBindingsHold.Progress>.55f && hold.confirmations==0);
                        // Both pads are released and two frames pass, so the release is processed
                        // before the next press starts a new hold.
                        InputSystem.QueueStateEvent (hold.scope.first, new GamepadState ());
                        InputSystem.QueueStateEvent (hold.scope.second, new GamepadState ());
                        current=null;
                        state=3;
                        return true;
                    case 3:
                        state=-1;
                        current=null;
                        state=4;
                        return true;
                    case 4:
                        state=-1;
                        // The first pad holds South for 0.8 s, then the second presses South while
                        // the first is still held.
                        InputSystem.QueueStateEvent (hold.scope.first, new GamepadState ().WithButton (GamepadButton.South));
                        current=new WaitForSecondsRealtime (.8f);
                        state=5;
                        return true;
                    case 5:
                        state=-1;
                        InputSystem.QueueStateEvent (hold.scope.second, new GamepadState ().WithButton (GamepadButton.South));
                        current=new WaitForSecondsRealtime (.45f);
                        state=6;
                        return true;
                    case 6:
                        state=-1;
                        // Ownership must now be second, and after its 0.45 s progress must sit
                        // between 0.1 and 0.6, so the first pad's earlier 0.8 s has not carried
                        // over.
                        hold.scope.owner.StampValidation ("hold-transfer-does-not-inherit-progress", PcGamepadSupport.TrackedGamepadDeviceId==hold.scope.second.deviceId && hold.scope.owner.ui.resetAllBindingsHold.Progress>.1f && hold.scope.owner.ui.resetAllBindingsHold.Progress<.6f && hold.confirmations==0);
                        current=new WaitForSecondsRealtime (.9f);
                        state=7;
                        return true;
                    case 7:
                        state=-1;
                        // After a further 0.9 s (1.35 s on the new owner) the hold must have
                        // confirmed exactly once and dropped its progress back to 0.
                        hold.scope.owner.StampValidation ("new-owner-full-hold-confirms-once", hold.confirmations==1 && hold.scope.owner.ui.resetAllBindingsHold.Progress==0f);
                        InputSystem.QueueStateEvent (hold.scope.first, new GamepadState ());
                        InputSystem.QueueStateEvent (hold.scope.second, new GamepadState ());
                        current=null;
                        state=8;
                        return true;
                    case 8:
                        state=-1;
                        current=null;
                        state=9;
                        return true;
                    case 9:
                        state=-1;
                        return false;
                    default:
                        return false;
                    }
                }
                object IEnumerator<object>.Current => current;
                /// <summary>
                /// The sequence cannot rewind; call CancelConfirmationProbe again for a fresh run.
                /// </summary>
                void IEnumerator.Reset () => throw new NotSupportedException ();
                object IEnumerator.Current => current;
            }
        }
        /// <summary>
        /// Holds the outcome of one showcase owner run: passed is set true by its creator and only
        /// ever ANDed, and cases counts RecordCase calls.
        /// </summary>
        sealed class ShowcaseInputOwnerRun {
            public bool passed;
            public int cases;
            public InputSystemUIInputModule module;
            public PcGamepadSupport support;
            public AscentRuntimeUi ui;
            /// <summary>
            /// Each case is logged with the tracked owner id and Gamepad.current's id, which is
            /// empty when no pad is current, so a failing line shows which pad held control.
            /// </summary>
            internal void RecordCase (string name, bool valid){passed &= valid;UnityEngine.Debug.Log($"[ShowcaseInputOwner] case={name} passed={valid} owner={PcGamepadSupport.TrackedGamepadDeviceId} current={Gamepad.current?.deviceId}");cases++;}
            internal IEnumerator Run (Keyboard keyboard, Gamepad first, Gamepad second) {
                var pads=new ShowcaseOwnerCases {owner=this, keyboard=keyboard, first=first, second=second};
                // The wrapped enumerator is yielded, so the caller waits until RunCases has
                // finished under the observed first pad.
                yield return PcGamepadSupport.DevelopmentWithObservedGamepad (pads.first, pads.RunCases);
            }
            /// <summary>
            /// The layout and framing results change passed but not cases, so they add no report
            /// calls.
            /// </summary>
            internal void AcceptLayoutCapture (bool result) => passed &= result;
            internal void AcceptFramingSweep (bool result) => passed &= result;
        }
        /// <summary>
        /// Runs the showcase owner cases through a fresh closure and reports each case it counted
        /// with the closure's pass flag, which also carries the optional layout and framing runs.
        /// </summary>
        private IEnumerator ShowcaseInputOwnerCases (Keyboard keyboard, Gamepad first, Gamepad second, InputSystemUIInputModule module, PcGamepadSupport support, Action<bool> report) {
            // passed must start true, because RecordCase and the Accept methods can only clear it.
            var owner=new ShowcaseInputOwnerRun {passed=true, module=module, support=support, ui=this};
            yield return owner.Run (keyboard, first, second);
            // report gets the run-wide flag once per counted case, not each case's own result: a
            // full run records twelve cases, so one failure gives report(false) twelve times; with
            // no cases it is never called.
            for (int index=0; index<owner.cases; index++) report (owner.passed);
        }
        sealed partial class ShowcaseOwnerCases {
            public Keyboard keyboard;
            public Gamepad first, second;
            public ShowcaseInputOwnerRun owner;
            internal IEnumerator RunCases () {
                // The UI actions asset is limited to the keyboard and the two test pads for the
                // cases.
                owner.module.actionsAsset.devices=new ReadOnlyArray<InputDevice> (new InputDevice[] {keyboard, first, second});
                // Gamepad support is switched on for the cases; the finally block switches it off
                // when they end or throw.
                owner.support.enabled=true;
                try {
                        EventSystem.current.SetSelectedGameObject (owner.ui.showcaseCloseButton.gameObject);
                        // Both pads push the right stick; the case passes when first is still the
                        // owner while second became Gamepad.current, and the view both rotated and
                        // zoomed.
                        var rotations=owner.ui.heroPreviewStage.ShowcaseRotations; var changes=owner.ui.heroPreviewStage.ShowcaseZoomChanges; yield return QueueOwnerAndSpareStates (first, second, new GamepadState {rightStick=new Vector2 (.7f,.6f)}); owner.RecordCase ("view-ignores-spare", PcGamepadSupport.ActiveGamepad==first && Gamepad.current==second && owner.ui.heroPreviewStage.ShowcaseRotations>rotations && owner.ui.heroPreviewStage.ShowcaseZoomChanges>changes); yield return Settle ();
                        // With both pads released by Settle, two more frames must pass with no new
                        // rotation or zoom.
                        rotations=owner.ui.heroPreviewStage.ShowcaseRotations; changes=owner.ui.heroPreviewStage.ShowcaseZoomChanges; yield return null; yield return null; owner.RecordCase ("neutral-stops-view", owner.ui.heroPreviewStage.ShowcaseRotations==rotations && owner.ui.heroPreviewStage.ShowcaseZoomChanges==changes);
                        // RightShoulder must advance the role by one step, wrapping at the catalog
                        // size: with four roles and role index 3 the expected role is (3+1)%4 = 0,
                        // and only one role command may be counted though both pads pressed.
                        var role=owner.ui.showcaseRole; var roleCommands=owner.ui.ShowcaseGamepadRoleCommands; yield return QueueOwnerAndSpareStates (first, second, new GamepadState ().WithButton (GamepadButton.RightShoulder)); owner.RecordCase ("role-ignores-spare", owner.ui.showcaseRole==(HeroRoleId)(((int)role+1)%HeroRoleCatalog.All.Count) && owner.ui.ShowcaseGamepadRoleCommands==roleCommands+1); yield return Settle ();
                        // DpadRight must count one cosmetic command and leave the stage showing
                        // the cosmetic the UI holds.
                        var cosmeticCommands=owner.ui.ShowcaseGamepadCosmeticCommands; yield return QueueOwnerAndSpareStates (first, second, new GamepadState ().WithButton (GamepadButton.DpadRight)); owner.RecordCase ("cosmetic-ignores-spare", owner.ui.ShowcaseGamepadCosmeticCommands==cosmeticCommands+1 && owner.ui.heroPreviewStage.ShowcaseCosmetic==owner.ui.showcaseCosmetic); yield return Settle ();
                        // West must count one action command and play exactly one showcase action.
                        var attackCommands=owner.ui.ShowcaseGamepadActionCommands; var actionsPlayed=owner.ui.heroPreviewStage.ShowcaseActionsPlayed; yield return QueueOwnerAndSpareStates (first, second, new GamepadState ().WithButton (GamepadButton.West)); owner.RecordCase ("attack-ignores-spare", owner.ui.ShowcaseGamepadActionCommands==attackCommands+1 && owner.ui.heroPreviewStage.ShowcaseActionsPlayed==actionsPlayed+1); yield return Settle ();
						// attackCommands is re-read here and stays the baseline for the skill,
						// held-skill and new-owner cases; a 0.8 right trigger must count one
						// action.
						attackCommands=owner.ui.ShowcaseGamepadActionCommands; yield return QueueOwnerAndSpareStates (first, second, new GamepadState {rightTrigger=.8f}); owner.RecordCase ("skill-ignores-spare", owner.ui.ShowcaseGamepadActionCommands==attackCommands+1); InputSystem.QueueStateEvent (second, new GamepadState {leftTrigger=.02f}); yield return null; yield return null; // Prime the new owner; its first sample passes the owner boundary with the stale trigger.
                        // No Settle runs after the skill case, so after the priming frames the
                        // count must still be only one above the baseline.
                        owner.RecordCase ("held-skill-once", owner.ui.ShowcaseGamepadActionCommands==attackCommands+1); InputSystem.QueueStateEvent (second, new GamepadState {rightTrigger=.8f}); yield return null; yield return null; // Same press, only once.
                        // The second pad's own 0.8 press must take ownership and count a second
                        // action (baseline + 2); from here second is passed first as the owner,
                        // and its 0.8 left trigger must count one dash.
                        owner.RecordCase ("new-owner-trigger-independent", PcGamepadSupport.ActiveGamepad==second && owner.ui.ShowcaseGamepadActionCommands==attackCommands+2); yield return Settle (); attackCommands=owner.ui.ShowcaseGamepadActionCommands; yield return QueueOwnerAndSpareStates (second, first, new GamepadState {leftTrigger=.8f}); owner.RecordCase ("dash-on-new-owner", owner.ui.ShowcaseGamepadActionCommands==attackCommands+1); yield return Settle ();
                        // Select must count one lineup command and leave the lineup visible.
                        var lineupCommands=owner.ui.ShowcaseGamepadLineupCommands; yield return QueueOwnerAndSpareStates (second, first, new GamepadState ().WithButton (GamepadButton.Select)); owner.RecordCase ("lineup-ignores-spare", owner.ui.ShowcaseGamepadLineupCommands==lineupCommands+1 && owner.ui.heroPreviewStage.ShowcaseLineupVisible); yield return Settle ();
						// The lineup is hidden and a confirmation begun so South lands as one skip
						// request; after 1.2 s of real time the confirmation must have ended while
						// hero choice and the showcase stay open. Command-line flags then add
						// optional reports, a layout capture or a framing sweep; the last two feed
						// passed through the Accept methods.
						owner.ui.SetShowcaseLineup (false); owner.ui.BeginShowcaseExpeditionConfirmation (false); var skips=owner.ui.ShowcaseConfirmationSkipRequests; yield return QueueOwnerAndSpareStates (second, first, new GamepadState ().WithButton (GamepadButton.South)); owner.RecordCase ("confirmation-skip",owner.ui.ShowcaseConfirmationSkipRequests==skips+1); yield return Settle (); yield return new WaitForSecondsRealtime (1.2f); owner.RecordCase ("preview-does-not-launch-expedition",!owner.ui.showcaseExpeditionConfirming&&owner.ui.game.ChoosingHero&&owner.ui.showcaseVisible); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseCollarCapture") >= 0) BramReviewedFaceRetirement.Report ("-ascentShowcaseCollarCapture"); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseGroomSparkle") >= 0) BramReviewedFaceRetirement.Report ("-ascentShowcaseGroomSparkle"); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseSkinLighting") >= 0) BramReviewedFaceRetirement.Report ("-ascentShowcaseSkinLighting"); if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseLayoutCapture") >= 0) { yield return owner.ui.DevelopmentCaptureShowcaseLayout (owner.AcceptLayoutCapture); } if (Array.IndexOf (Environment.GetCommandLineArgs (), "-ascentShowcaseFramingSweep") >= 0) { yield return owner.ui.DevelopmentProbeShowcaseFraming (owner.AcceptFramingSweep); }
						// Skipped when the graphics device type is Null; WaitForEndOfFrame lets
						// the frame finish rendering before CaptureScreenshotAsTexture, and the
						// texture is destroyed once its PNG is written under
						// ShowcaseInputCaptures.
						if (SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null){string directory=Path.Combine (DevelopmentStorageScope.PersistentPath,"ShowcaseInputCaptures");Directory.CreateDirectory (directory);yield return new WaitForEndOfFrame ();var texture=ScreenCapture.CaptureScreenshotAsTexture ();if (texture!=null){File.WriteAllBytes (Path.Combine (directory,"owner-checked.png"),texture.EncodeToPNG());Destroy (texture);}}
                } finally { owner.support.enabled=false; }
            }
            /// <summary>
            /// Each call starts a new two-frame settle over this object's pads.
            /// </summary>
            internal IEnumerator Settle () => new SettleSequence (0) {cases=this};
            internal sealed partial class SettleSequence : IEnumerator<object>, IEnumerator, IDisposable {
                private int state;
                private object current;
                public ShowcaseOwnerCases cases;
                public SettleSequence (int initialState) => state=initialState;
                void IDisposable.Dispose () {
                }
                /// <summary>
                /// Both pads go back to neutral, then two frames pass so the release is processed
                /// and seen before the next case.
                /// </summary>
                bool IEnumerator.MoveNext () {
                    switch (state) {
                    case 0:
                        state=-1;
                        InputSystem.QueueStateEvent (cases.first, new GamepadState ());
                        InputSystem.QueueStateEvent (cases.second, new GamepadState ());
                        current=null;
                        state=1;
                        return true;
                    case 1:
                        state=-1;
                        current=null;
                        state=2;
                        return true;
                    case 2:
                        state=-1;
                        return false;
                    default:
                        return false;
                    }
                }
                object IEnumerator<object>.Current => current;
                void IEnumerator.Reset () => throw new NotSupportedException ();
                object IEnumerator.Current => current;
            }
        }
    }
}
