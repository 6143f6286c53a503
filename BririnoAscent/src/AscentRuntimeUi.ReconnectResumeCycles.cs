/*
 * Coroutine probes that feed synthetic keyboard and gamepad input through the Input System and
 * check how AscentRuntimeUi pauses, shows its controller notice and resumes when a gamepad is
 * unplugged and replugged. RunReconnectResumeCycles scripts one full resume and then four more
 * removal cycles, reading the pause state, notice text and neutral-input gate after each step and
 * folding every check into probe.passed. TwoGamepadOwnershipProbe records pass or fail for each
 * case of a two-gamepad scenario and hands a RemovalLifecycleScope to
 * PcGamepadSupport.DevelopmentWithObservedGamepad, which runs the ownership cases through that
 * scope. The scope carries both pads and the keyboard, resets the UI module's device list when
 * either pad is added, and offers a helper that presses East on one pad while the other sends
 * trigger noise.
 */
#pragma warning disable 0414

using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        private sealed partial class PcGamepadViewDevices
        {
            /// <summary>
            /// Drives one reconnect-and-resume pass followed by four extra unplug/replug cycles;
            /// probe.passed ends true only if every stage check and the final expiry check hold.
            /// </summary>
            internal IEnumerator RunReconnectResumeCycles()
            {
                // Limits the UI actions to the keyboard and this one gamepad, so only the scripted
                // devices can drive navigation and submit.
                probe.module.actionsAsset.devices = new ReadOnlyArray<InputDevice>(
                    new InputDevice[] { keyboard, gamepad });
                // Subscribed before any device is removed so every change in the run reaches the
                // handler; the finally block detaches it when the iterator finishes or is
                // disposed.
                InputSystem.onDeviceChange += ObservedGamepadDeviceChanged;
                try
                {
                    // Baseline attack count; the first resume and every cycle compare against it,
                    // showing that the South press used to resume is never replayed as an attack.
                    int attacksBeforeResume = probe.ui.game.Player.AttacksUsed;
                    InputSystem.RemoveDevice(gamepad);
                    // Two frames let the removal be processed and the UI react before its state is
                    // read.
                    yield return null;
                    yield return null;

                    // Removing the controller must pause the game, show the disconnect title and
                    // open the pause panel.
                    bool paused = probe.ui.game.IsPaused
                        && probe.ui.ControllerConnectionNoticeTitle.Contains("연결 끊김")
                        && probe.ui.pausePanel.gameObject.activeSelf;
                    // The pad comes back with South already held, like a player still holding the
                    // button at reconnect; that press must not resume the game.
                    InputSystem.AddDevice(gamepad);
                    InputSystem.QueueStateEvent(gamepad,
                        new GamepadState().WithButton(GamepadButton.South, true));
                    yield return null;
                    yield return null;
                    yield return null;

                    // Still paused here means the held button was ignored.
                    bool heldSafe = probe.ui.game.IsPaused;
                    // Releasing all buttons brings the pad to neutral, after which the notice
                    // should switch to its reconnect title while the game stays paused.
                    InputSystem.QueueStateEvent(gamepad, new GamepadState());
                    yield return null;
                    yield return null;

                    bool neutralPaused = probe.ui.game.IsPaused
                        && probe.ui.ControllerConnectionNoticeTitle.Contains("재연결");
                    // A fresh South press after neutral is the one that should resume.
                    InputSystem.QueueStateEvent(gamepad,
                        new GamepadState().WithButton(GamepadButton.South, true));
                    yield return null;
                    yield return null;

                    bool resumed = !probe.ui.game.IsPaused;
                    // Releases again so the press cannot linger into the attack check that
                    // follows.
                    InputSystem.QueueStateEvent(gamepad, new GamepadState());
                    yield return null;
                    yield return null;

                    bool noAttack = probe.ui.game.Player.AttacksUsed == attacksBeforeResume;
                    // The non-short-circuit & evaluates every flag, so all of them are still
                    // logged when an earlier one fails.
                    probe.passed = paused & heldSafe & neutralPaused & resumed & noAttack;
                    Debug.Log(string.Format(
                        "[ControllerReconnectResume] paused={0} heldSafe={1} neutralPaused={2} resumed={3} noAttack={4} passed={5} syntheticDevice=True realUiSubmit=True",
                        paused, heldSafe, neutralPaused, resumed, noAttack, probe.passed));

                    // After resuming, the notice body must show the exact controls-restored text;
                    // any difference fails the run.
                    bool textMatchesCombat = probe.ui.controllerConnectionBodyText.text
                        == "조작 복구 완료 · 컨트롤러 설정이 적용되었습니다";
                    probe.passed &= textMatchesCombat;
                    Debug.Log(string.Format("[ControllerNoticeResumed] textMatchesCombat={0} passed={1}",
                        textMatchesCombat, textMatchesCombat));

                    // Each of the four cycles starts with a removal. Cycle 0 resumes with keyboard
                    // Enter and replugs in neutral. Cycles 1 and 2 replug with South held and
                    // cycle 3 with Start held. Cycle 2 also presses Start while gated and resumes
                    // with Enter, and the other cycles resume with a pad South press.
                    for (int cycle = 0; cycle < 4; cycle++)
                    {
                        InputSystem.RemoveDevice(gamepad);
                        yield return null;
                        yield return null;

                        // On a fresh removal the notice must show disconnected, with the neutral
                        // gate cleared and the body mentioning the pause.
                        bool disconnected = probe.ui.game.IsPaused
                            && !probe.ui.controllerNoticeConnected
                            && !probe.ui.reconnectResumeNeedsNeutral
                            && probe.ui.controllerConnectionBodyText.text.Contains("일시정지");
                        // LeftShift acknowledges keyboard fallback; the game stays paused and the
                        // title switches to the keyboard-in-use notice with an Enter hint.
                        yield return PauseQuitKey(keyboard, Key.LeftShift);

                        bool keyboardPaused = probe.ui.game.IsPaused
                            && probe.ui.controllerFallbackAcknowledged
                            && probe.ui.ControllerConnectionNoticeTitle == "키보드 조작 사용 중"
                            && probe.ui.controllerConnectionBodyText.text.Contains("Enter");
                        // Starts true so the other branch can narrow it with &=; cycle 0 assigns
                        // it directly.
                        bool interrupted = true;
                        if (cycle == 0)
                        {
                            yield return PauseQuitKey(keyboard, Key.Enter);
                            // Enter must resume the game while the gamepad is still absent.
                            interrupted = !probe.ui.game.IsPaused
                                && !probe.ui.controllerConnectionBodyText.text.Contains("일시정지");
                            InputSystem.AddDevice(gamepad);
                            // Reattaches in a neutral state, so no gate is expected before the
                            // combat check.
                            InputSystem.QueueStateEvent(gamepad, new GamepadState());
                            yield return null;
                            yield return null;
                        }
                        else
                        {
                            GamepadButton heldButton = cycle != 3 ? GamepadButton.South : GamepadButton.Start;
                            InputSystem.AddDevice(gamepad);
                            InputSystem.QueueStateEvent(gamepad,
                                new GamepadState().WithButton(heldButton, true));
                            yield return null;
                            yield return null;
                            yield return null;

                            // With a button held at reconnect, the game stays paused, the neutral
                            // gate is set, keyboard fallback is cleared and the body asks the
                            // player to release the button first.
                            interrupted = probe.ui.game.IsPaused
                                && probe.ui.reconnectResumeNeedsNeutral
                                && !probe.ui.controllerFallbackAcknowledged
                                && probe.ui.controllerConnectionBodyText.text.Contains("버튼을 놓은 뒤");
                            Debug.Log(string.Format(
                                "[ControllerCycleStage] cycle={0} held paused={1} gate={2} fallback={3} text='{4}'",
                                cycle, probe.ui.game.IsPaused, probe.ui.reconnectResumeNeedsNeutral,
                                probe.ui.controllerFallbackAcknowledged,
                                probe.ui.controllerConnectionBodyText.text));
                            // Removing the pad during the gate must clear the gate and mark the
                            // notice disconnected while the game stays paused.
                            InputSystem.RemoveDevice(gamepad);
                            yield return null;
                            yield return null;

                            interrupted &= probe.ui.game.IsPaused
                                && !probe.ui.reconnectResumeNeedsNeutral
                                && !probe.ui.controllerNoticeConnected;
                            Debug.Log(string.Format(
                                "[ControllerCycleStage] cycle={0} removed paused={1} gate={2} connected={3}",
                                cycle, probe.ui.game.IsPaused, probe.ui.reconnectResumeNeedsNeutral,
                                probe.ui.controllerNoticeConnected));
                            // Re-added without queuing any state, yet the gate must be set again
                            // before the pad has reported anything.
                            InputSystem.AddDevice(gamepad);
                            yield return null;
                            yield return null;

                            bool noReportBlocked = probe.ui.game.IsPaused
                                && probe.ui.reconnectResumeNeedsNeutral;
                            interrupted &= noReportBlocked;
                            // Only cycle 2 presses Start while gated; the game must stay paused
                            // with the gate set while IsReconnectButtonPressed reports Start as
                            // pressed.
                            if (cycle == 2)
                            {
                                InputSystem.QueueStateEvent(gamepad,
                                    new GamepadState().WithButton(GamepadButton.Start, true));
                                yield return null;
                                yield return null;
                                interrupted &= probe.ui.game.IsPaused
                                    && probe.ui.reconnectResumeNeedsNeutral
                                    && IsReconnectButtonPressed(gamepad.startButton);
                            }
                            // A neutral report clears the gate; the game stays paused and the body
                            // should point to Enter.
                            InputSystem.QueueStateEvent(gamepad, new GamepadState());
                            yield return null;
                            yield return null;
                            yield return null;

                            interrupted &= probe.ui.game.IsPaused
                                && !probe.ui.reconnectResumeNeedsNeutral
                                && probe.ui.controllerConnectionBodyText.text.Contains("Enter");
                            // firstReportNeutral is logged as cycle != 2 because cycle 2 is the
                            // only cycle whose first report after re-adding carries a pressed
                            // button.
                            Debug.Log(string.Format(
                                "[ControllerCycleStage] cycle={0} neutral paused={1} gate={2} noReportBlocked={3} firstReportNeutral={4} heldButton={5} value={6} cachedPressed={7} text='{8}'",
                                cycle, probe.ui.game.IsPaused, probe.ui.reconnectResumeNeedsNeutral,
                                noReportBlocked, cycle != 2, heldButton,
                                gamepad[heldButton].ReadValue(), gamepad[heldButton].isPressed,
                                probe.ui.controllerConnectionBodyText.text));
                            // Cycle 2 resumes with keyboard Enter, and cycles 1 and 3 resume with
                            // a pad South press.
                            if (cycle == 2)
                            {
                                yield return PauseQuitKey(keyboard, Key.Enter);
                            }
                            else
                            {
                                yield return PauseQuitPad(gamepad, GamepadButton.South);
                            }
                        }

                        // Waits for the end of the frame so the resume and this frame's UI updates
                        // have run.
                        yield return new WaitForEndOfFrame();
                        // Ready for combat means unpaused, not blocked by UI, connected, fallback
                        // cleared, gate cleared, the restored text shown, and a finite
                        // visibleUntil so the notice can expire.
                        bool combatReady = !probe.ui.game.IsPaused
                            && !PcGamepadSupport.IsUiCombatBlocked
                            && probe.ui.controllerNoticeConnected
                            && !probe.ui.controllerFallbackAcknowledged
                            && !probe.ui.reconnectResumeNeedsNeutral
                            && probe.ui.controllerConnectionBodyText.text == "조작 복구 완료 · 컨트롤러 설정이 적용되었습니다"
                            && !float.IsPositiveInfinity(probe.ui.controllerConnectionVisibleUntil);
                        // Compared with the count taken before the first resume, so an attack in
                        // any cycle fails that cycle and every later one.
                        bool noReplay = probe.ui.game.Player.AttacksUsed == attacksBeforeResume;
                        bool cyclePassed = disconnected & keyboardPaused & interrupted & combatReady & noReplay;
                        probe.passed &= cyclePassed;
                        Debug.Log(string.Format(
                            "[ControllerNoticeCycle] cycle={0} disconnected={1} keyboardPaused={2} interrupted={3} combatReady={4} noReplay={5} passed={6} syntheticDevices=True",
                            cycle, disconnected, keyboardPaused, interrupted, combatReady, noReplay, cyclePassed));
                    }

                    // An unscaled wait, so it elapses regardless of Time.timeScale; afterwards the
                    // notice must have expired and the game must be running.
                    yield return new WaitForSecondsRealtime(2.8f);
                    bool hidden = !probe.ui.ControllerConnectionNoticeVisible && !probe.ui.game.IsPaused;
                    probe.passed &= hidden;
                    Debug.Log(string.Format("[ControllerNoticeExpiry] hidden={0} passed={1}", hidden, hidden));
                }
                finally
                {
                    InputSystem.onDeviceChange -= ObservedGamepadDeviceChanged;
                }
            }
        }

        private sealed class TwoGamepadOwnershipProbe
        {
            /// <summary>
            /// StampValidation only ANDs into this flag, so a single invalid case keeps it false
            /// for the rest of the run.
            /// </summary>
            public bool passed;
            public int cases;
            public AscentRuntimeUi ui;
            public InputSystemUIInputModule module;
            public PcGamepadSupport support;

            /// <summary>
            /// Folds one case into passed, counts it, and logs the tracked owner id, the gate
            /// device id (empty when there is no gate device), the gate and the pause state.
            /// </summary>
            internal void StampValidation(string label, bool valid)
            {
                passed &= valid;
                cases++;
                Debug.Log(string.Format(
                    "[TwoGamepadOwnership] case={0} passed={1} owner={2} gateDevice={3} gate={4} paused={5}",
                    label,
                    valid,
                    PcGamepadSupport.TrackedGamepadDeviceId,
                    ui.reconnectResumeDevice?.deviceId,
                    ui.reconnectResumeNeedsNeutral,
                    ui.game.IsPaused));
            }

            /// <summary>
            /// Packs the devices and this probe into a scope so its RunOwnershipCases can run under
            /// DevelopmentWithObservedGamepad with the first pad.
            /// </summary>
            internal IEnumerator ExerciseRemovalReconnectResumeLifecycle(Keyboard keyboard, Gamepad first, Gamepad second)
            {
                var scope = new RemovalLifecycleScope();
                scope.owner = this;
                scope.first = first;
                scope.second = second;
                scope.keyboard = keyboard;
                yield return PcGamepadSupport.DevelopmentWithObservedGamepad(scope.first, scope.RunOwnershipCases);
            }
        }

        private sealed partial class RemovalLifecycleScope
        {
            public Gamepad first;
            public Gamepad second;
            public Keyboard keyboard;
            public TwoGamepadOwnershipProbe owner;

            /// <summary>
            /// Passes the scope itself to the UI's ownership probe, giving that probe access to
            /// both pads, the keyboard and this owner.
            /// </summary>
            internal IEnumerator RunOwnershipCases() => owner.ui.PcNeutralSpareGamepadRemovalRejectsTransferProbe(this);

            /// <summary>
            /// Only an Added change for either test pad resets the module's device list to the
            /// keyboard and both pads; other devices and other changes leave the list unchanged.
            /// </summary>
            internal void IgnoreUnrelatedTestDevice(InputDevice device, InputDeviceChange change)
            {
                if ((device == first || device == second)
                    && change == InputDeviceChange.Added)
                {
                    owner.module.actionsAsset.devices = new ReadOnlyArray<InputDevice>(
                        new InputDevice[] { keyboard, first, second });
                }
            }

            /// <summary>
            /// Presses East on the first pad while the second reports a 0.01 left trigger, then
            /// returns both pads to neutral; the two frames after each step let the queued events
            /// be processed.
            /// </summary>
            internal IEnumerator PressEastWithSecondTriggerNoise()
            {
                InputSystem.QueueStateEvent(first, new GamepadState().WithButton(GamepadButton.East, true));
                var noise = new GamepadState();
                noise.leftTrigger = 0.01f;
                InputSystem.QueueStateEvent(second, noise);
                yield return null;
                yield return null;
                InputSystem.QueueStateEvent(first, new GamepadState());
                InputSystem.QueueStateEvent(second, new GamepadState());
                yield return null;
                yield return null;
            }
        }
    }
}
#pragma warning restore 0414
