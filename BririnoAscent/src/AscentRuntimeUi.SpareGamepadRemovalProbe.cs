/*
 * Drives a scripted sequence of simulated gamepad events through the Input System to check how a
 * spare pad, active-pad transfer and pad removal interact with pausing, reconnect gating, the
 * settings menu and menu cancels. The coroutine queues state events or adds and removes devices,
 * waits two frames with each pair of `yield return null`, then records a labelled pass or fail
 * through `Expect`. Expectations build on each other: a counter baseline and player counters are
 * captured early and compared later. A `finally` block calls the cleanup method, so the
 * device-change handler and the support component are unwound when the iterator ends or is
 * disposed.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Pad `first` starts as the tracked owner and `second` as a spare. The coroutine then
        /// swaps ownership by input, removes and re-adds both pads while paused, and finally checks
        /// the settings preview and the cancels in the settings, pause and quit screens.
        /// </summary>
        IEnumerator PcNeutralSpareGamepadRemovalRejectsTransferProbe(RemovalLifecycleScope scope)
        {
            // The scope carries the routed keyboard and pads; its owner carries the UI module,
            // the gamepad support component and the case stamp.
            var module = scope.owner.module;
            var support = scope.owner.support;
            Keyboard keyboard = scope.keyboard;
            Gamepad first = scope.first, second = scope.second;
            var hold = new ResetHoldProbe { scope = scope };
            // Each check only reads state. It runs after the preceding two-frame wait so that the
            // UI and support code have processed the queued events.
            void Expect(string label, bool valid) => scope.owner.StampValidation(label, valid);
            IEnumerator Cancel() => scope.PressEastWithSecondTriggerNoise();
            // The actions asset binds only to these three devices, so any other device present
            // cannot drive the UI module during the probe.
            module.actionsAsset.devices = new ReadOnlyArray<InputDevice>(new InputDevice[]{keyboard, first, second});
            // This subscription is undone in the cleanup method, which the `finally` block
            // reaches.
            InputSystem.onDeviceChange += scope.IgnoreUnrelatedTestDevice;
            support.enabled = true;
            try
            {
                hold.confirmations = 0;
                int before = game.Player.AttacksUsed;
                // Deflecting and then releasing `first`'s right stick makes it the tracked pad
                // before any removal happens.
                InputSystem.QueueStateEvent(first, new GamepadState{ rightStick = Vector2.right }, -1);
                yield return null;
                yield return null;
                InputSystem.QueueStateEvent(first, new GamepadState(), -1);
                yield return null;
                yield return null;
                // This is the baseline for every later check. A spare or no-longer-active pad
                // leaving must keep the count equal to it, and the active pad leaving must raise
                // it by exactly one.
                int spareRemovalBefore = ControllerDisconnectPresentations;
                InputSystem.RemoveDevice(second);
                yield return null;
                yield return null;
                Expect("unused-removal", !game.IsPaused && ControllerDisconnectPresentations == spareRemovalBefore && PcGamepadSupport.TrackedGamepadDeviceId == first.deviceId);
                InputSystem.AddDevice(second);
                InputSystem.QueueStateEvent(second, new GamepadState(), -1);
                yield return null;
                yield return null;
                Expect("neutral-spare-does-not-take-over", PcGamepadSupport.TrackedGamepadDeviceId == first.deviceId && !game.IsPaused);
                // Moving `second`'s stick transfers ownership to it. The check after `first` is
                // removed shows that losing a pad that is no longer active neither pauses nor
                // counts as a disconnect.
                InputSystem.QueueStateEvent(second, new GamepadState{ rightStick = Vector2.left }, -1);
                yield return null;
                yield return null;
                InputSystem.QueueStateEvent(second, new GamepadState(), -1);
                yield return null;
                yield return null;
                InputSystem.RemoveDevice(first);
                yield return null;
                yield return null;
                Expect("active-transfer-old-removal", PcGamepadSupport.TrackedGamepadDeviceId == second.deviceId && ControllerDisconnectPresentations == spareRemovalBefore && !game.IsPaused);
                InputSystem.RemoveDevice(second);
                yield return null;
                yield return null;
                Expect("active-removal-pauses-once", game.IsPaused && PcGamepadSupport.IsGamepadReconnectPending && ControllerDisconnectPresentations == spareRemovalBefore + 1);
                // `first` returns with South held while the game is paused. The resume gate should
                // then wait on `first` reaching neutral.
                InputSystem.AddDevice(first);
                InputSystem.QueueStateEvent(first, new GamepadState().WithButton(GamepadButton.South, true), -1);
                yield return null;
                yield return null;
                InputSystem.AddDevice(second);
                InputSystem.QueueStateEvent(second, new GamepadState(), -1);
                yield return null;
                yield return null;
                Expect("spare-add-keeps-held-owner", game.IsPaused && reconnectResumeNeedsNeutral && reconnectResumeDevice == first && PcGamepadSupport.TrackedGamepadDeviceId == first.deviceId);
                // A held South on `second` retargets the gate to `second`, so the next check
                // expects that releasing `first` no longer unlocks anything.
                InputSystem.QueueStateEvent(second, new GamepadState().WithButton(GamepadButton.South, true), -1);
                yield return null;
                yield return null;
                Expect("held-transfer-retargets-gate", game.IsPaused && reconnectResumeNeedsNeutral && reconnectResumeDevice == second && PcGamepadSupport.TrackedGamepadDeviceId == second.deviceId);
                InputSystem.QueueStateEvent(first, new GamepadState(), -1);
                yield return null;
                yield return null;
                Expect("old-owner-release-cannot-unlock", game.IsPaused && reconnectResumeNeedsNeutral && reconnectResumeDevice == second && PcGamepadSupport.TrackedGamepadDeviceId == second.deviceId);
                InputSystem.QueueStateEvent(second, new GamepadState(), -1);
                yield return null;
                yield return null;
                Expect("new-owner-release-unlocks", game.IsPaused && !reconnectResumeNeedsNeutral);
                // The check that follows compares attacks against `before`, captured at the start.
                // The press that resumes the game must not also count as an attack.
                yield return PauseQuitPad(second, GamepadButton.South);
                Expect("new-owner-fresh-submit", !game.IsPaused && game.Player.AttacksUsed == before);
                ToggleSettings();
                yield return null;
                yield return null;
                EventSystem.current.SetSelectedGameObject(masterVolumeSlider.gameObject);
                // The slider value is captured with the slider selected. Stick input from the pad
                // that becomes the gate owner must leave it unchanged until that pad goes neutral.
                float received = masterVolumeSlider.value;
                InputSystem.RemoveDevice(second);
                yield return null;
                yield return null;
                InputSystem.AddDevice(second);
                InputSystem.QueueStateEvent(second, new GamepadState().WithButton(GamepadButton.South, true), -1);
                yield return null;
                yield return null;
                // In the same two frames `first` pushes its stick while `second` releases South.
                // The expectation shows the gate and ownership moving to `first` with navigation
                // events switched off.
                InputSystem.QueueStateEvent(first, new GamepadState{ leftStick = Vector2.right }, -1);
                InputSystem.QueueStateEvent(second, new GamepadState(), -1);
                yield return null;
                yield return null;
                Expect("settings-transfer-keeps-navigation-blocked", settingsVisible && game.IsPaused && reconnectResumeNeedsNeutral && reconnectResumeDevice == first && !EventSystem.current.sendNavigationEvents && Mathf.Approximately(masterVolumeSlider.value, received));
                InputSystem.QueueStateEvent(first, new GamepadState(), -1);
                yield return null;
                yield return null;
                Expect("settings-new-owner-neutral", settingsVisible && game.IsPaused && !reconnectResumeNeedsNeutral && EventSystem.current.sendNavigationEvents && Mathf.Approximately(masterVolumeSlider.value, received));
                // Confirmations are reset so that the hold probe's increment callback counts only
                // its own confirmations.
                hold.confirmations = 0;
                yield return resetAllBindingsHold.DevelopmentWithConfirmationProbe(() => hold.confirmations++, hold.CancelConfirmationProbe);
                EventSystem.current.SetSelectedGameObject(resetBindingsButton.gameObject);
                // `second` sends only a 0.01 trigger value. It becomes `Gamepad.current` but must
                // not become `ActiveGamepad`, so the deadzone preview keeps reporting `first`'s
                // 0.8 stick: raw about 0.8, and filtered equal to `FilterStick` of that same
                // reading.
                InputSystem.QueueStateEvent(first, new GamepadState{ leftStick = new Vector2(.8f, 0) }, -1);
                InputSystem.QueueStateEvent(second, new GamepadState{ leftTrigger = .01f }, -1);
                yield return null;
                yield return null;
                Vector2 stale = first.leftStick.ReadValue();
                Expect("preview-ignores-noisy-spare", Gamepad.current == second && PcGamepadSupport.ActiveGamepad == first && Mathf.Abs(SettingsDeadzoneRawMagnitude - stale.magnitude) < .001f && Mathf.Abs(SettingsDeadzoneFilteredMagnitude - PcGamepadSupport.FilterStick(stale).magnitude) < .001f);
                InputSystem.QueueStateEvent(first, new GamepadState(), -1);
                // With `first` neutral and `second` at -0.6, ownership moves to `second` and the
                // raw preview magnitude should be about 0.6.
                InputSystem.QueueStateEvent(second, new GamepadState{ leftStick = new Vector2(-.6f, 0) }, -1);
                yield return null;
                yield return null;
                Expect("preview-follows-new-owner", PcGamepadSupport.ActiveGamepad == second && Mathf.Abs(SettingsDeadzoneRawMagnitude - second.leftStick.ReadValue().magnitude) < .001f);
                InputSystem.QueueStateEvent(second, new GamepadState(), -1);
                yield return null;
                yield return null;
                // Exact zero is expected here, not an approximation, because both pads are at
                // default state.
                Expect("preview-returns-to-neutral", SettingsDeadzoneRawMagnitude == 0 && SettingsDeadzoneFilteredMagnitude == 0);
                // These snapshots let the final check prove that none of the three cancels below
                // reach combat.
                int menuAttacks = game.Player.AttacksUsed, menuDashes = game.Player.DashesUsed;
                yield return Cancel();
                Expect("settings-cancel-ignores-noisy-spare", !settingsVisible && !game.IsPaused);
                // If the cancel left settings open, it is closed here so the pause-menu step
                // starts from a known screen.
                bool preserveSettings = settingsVisible;
                if(preserveSettings)
                    ToggleSettings();
                TogglePauseMenu();
                yield return null;
                yield return null;
                yield return Cancel();
                Expect("pause-cancel-ignores-noisy-spare", !PauseMenuOpen && !game.IsPaused);
                // A successful cancel closes the pause menu, so it is reopened here; the quit
                // request is therefore made from an open pause menu, which the quit check expects
                // to still be open.
                bool preservePause = !PauseMenuOpen;
                if(preservePause)
                    TogglePauseMenu();
                RequestQuitGame();
                yield return null;
                yield return null;
                yield return Cancel();
                Expect("quit-cancel-ignores-noisy-spare", !quitConfirmationVisible && PauseMenuOpen && !quitRequested);
                // These lines tidy up whatever the quit cancel left open, then the two-frame wait
                // lets any leaked press register before the counters are compared.
                if(quitConfirmationVisible)
                    CancelQuitGame();
                if(PauseMenuOpen)
                    TogglePauseMenu();
                yield return null;
                yield return null;
                Expect("menu-cancel-does-not-leak-to-combat", game.Player.AttacksUsed == menuAttacks && game.Player.DashesUsed == menuDashes);
            }
            finally
            {
                CleanupPcNeutralSpareGamepadRemovalRejectsTransferProbe(scope);
            }
        }
        /// <summary>
        /// Disables the support component and removes the device-change handler added at the start.
        /// Because it is called from `finally`, it runs when the probe completes or its iterator is
        /// disposed.
        /// </summary>
        void CleanupPcNeutralSpareGamepadRemovalRejectsTransferProbe(RemovalLifecycleScope scope)
        {
            scope.owner.support.enabled = false;
            InputSystem.onDeviceChange -= scope.IgnoreUnrelatedTestDevice;
        }
    }
}
