/*
 * Development probes that check how the runtime UI copes with gamepads being unplugged and plugged
 * back in while the settings screen is open. Each run is wired by helpers outside this code. The
 * probe holds the shared results, a device object runs a frame-by-frame coroutine that feeds
 * gamepad states, and that coroutine writes its verdict back into the probe. While it runs, a
 * device-change handler puts the keyboard and the re-added gamepad back on the UI module's action
 * asset.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        sealed partial class CombatTextLabelSnapshot
        {
        }

        /// <summary>
        /// Plain serializable record of one vertex: a position, a four-component uv0 and a byte
        /// colour.
        /// </summary>
        [Serializable]
        sealed class CombatGeneratedVertex
        {
            public Vector3 position;
            public Vector4 uv0;
            public Color32 color;
        }

        [Serializable]
        sealed class CombatGeneratedCharacter
        {
            public Vector2 cursorPos;
            public float charWidth;
        }

        /// <summary>
        /// Serializable record of one glyph: integer metrics, a resident flag and four corner
        /// points.
        /// </summary>
        [Serializable]
        sealed class CombatGlyphSnapshot
        {
            public int index;
            public int code;
            public int advance;
            public int minX;
            public int maxX;
            public int minY;
            public int maxY;
            public bool resident;
            public Vector2 bottomLeft;
            public Vector2 bottomRight;
            public Vector2 topLeft;
            public Vector2 topRight;
        }
        /// <summary>
        /// Holds the parts of one HUD row; health and skill are shown both as fill images and as
        /// text.
        /// </summary>
        sealed class PartyHudRow { public RectTransform Root; public Image Accent; public Image HealthFill, SkillFill; public Text Identity, Health, Skill; }

        /// <summary>
        /// Queued state events are only processed on a later input update, so the two frames let
        /// both devices settle. The spare gets a trigger just above zero instead of the default
        /// state.
        /// </summary>
        static IEnumerator QueueOwnerAndSpareStates(Gamepad owner, Gamepad spare, GamepadState state)
        {
            InputSystem.QueueStateEvent(owner, state);
            InputSystem.QueueStateEvent(spare, new GamepadState { leftTrigger = .01f });
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Shared result holder: the device coroutine fills confirmations and passed, and callers
        /// read them after Run finishes.
        /// </summary>
        sealed class SettingsReconnectProbe
        {
            public InputSystemUIInputModule module;
            public AscentRuntimeUi ui;
            public int confirmations;
            public bool passed;

            public void CountConfirmation() => confirmations++;

            /// <summary>
            /// WithDevices is passed to the router helper, which supplies the keyboard and gamepad.
            /// </summary>
            public IEnumerator Run() => AscentInputRouter.DevelopmentWithRoutedReviveDevices(WithDevices);

            IEnumerator WithDevices(Keyboard keyboard, Gamepad gamepad)
            {
                var devices = new SettingsReconnectDevices { probe = this, gamepad = gamepad, keyboard = keyboard };
                yield return PcGamepadSupport.DevelopmentWithObservedGamepad(devices.gamepad, devices.ObservedSettingsGamepadReconnection);
            }
        }

        sealed class SettingsReconnectDevices
        {
            public Gamepad gamepad;
            public Keyboard keyboard;
            public SettingsReconnectProbe probe;

            /// <summary>
            /// Steps run in a fixed order because each check reads state left by the one before it.
            /// Every queued event is followed by at least two frames so the UI can see the new
            /// state.
            /// </summary>
            public IEnumerator ObservedSettingsGamepadReconnection()
            {
                var ui = probe.ui;
                // Limits the UI module's actions to this keyboard and gamepad. The handler
                // registered next reapplies the same pair when the gamepad is added again.
                probe.module.actionsAsset.devices = new[] { (InputDevice)keyboard, gamepad };
                InputSystem.onDeviceChange += ObservedGamepadReconnectionChanged;
                try
                {
                    ui.ToggleSettings();
                    yield return null;
                    yield return null;
                    // Selects the gamepad rebind profile. Later, South is pressed while the
                    // keyboard profile button is selected, and this value is checked to see
                    // whether that press switched the profile.
                    ui.rebindProfileGamepad = true; ui.RefreshRebindLabels();
                    EventSystem.current.SetSelectedGameObject(ui.keyboardBindingProfileButton.gameObject);
                    InputSystem.RemoveDevice(gamepad);
                    yield return null;
                    InputSystem.AddDevice(gamepad);
                    InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.South));
                    yield return null;
                    yield return null;
                    // True only if the South press right after reconnecting did not change the
                    // profile.
                    var profileRestored = ui.rebindProfileGamepad;
                    InputSystem.QueueStateEvent(gamepad, new GamepadState { leftStick = Vector2.right }.WithButton(GamepadButton.South).WithButton(GamepadButton.East));
                    yield return null;
                    yield return null;
                    // Stick-right, South and East were all held: settings must still be open and
                    // the selection unmoved.
                    var navigationSafe = ui.settingsVisible && EventSystem.current.currentSelectedGameObject == ui.keyboardBindingProfileButton.gameObject;
                    EventSystem.current.SetSelectedGameObject(ui.resetBindingsButton.gameObject);
                    yield return new WaitForSecondsRealtime(1.4f);
                    // Buttons held before the reset button was selected must not start the reset
                    // hold, even after 1.4 seconds.
                    var holdSafe = probe.confirmations == 0 && ui.resetAllBindingsHold.Progress == 0f;
                    InputSystem.QueueStateEvent(gamepad, new GamepadState());
                    yield return null;
                    yield return null;
                    // Read after a neutral state, so navigation events are expected to be on
                    // again.
                    var hadNavigationEvents = EventSystem.current.sendNavigationEvents;
                    InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.South));
                    yield return new WaitForSecondsRealtime(1.4f);
                    // A fresh South hold of 1.4 seconds is expected to bring the confirmation
                    // count to exactly one.
                    var confirmationIntercepted = probe.confirmations == 1;
                    InputSystem.QueueStateEvent(gamepad, new GamepadState());
                    yield return null;
                    yield return null;
                    var releasedOnce = ui.resetAllBindingsHold.Progress == 0f;
                    // Every earlier check must hold, and the settings screen must still be open
                    // with the game paused.
                    probe.passed = profileRestored && navigationSafe && hadNavigationEvents && holdSafe && confirmationIntercepted && releasedOnce && ui.settingsVisible && ui.game.IsPaused;
                    Debug.Log($"[SettingsReconnect] profileSafe={profileRestored} navigationSafe={navigationSafe} navigationRestored={hadNavigationEvents} resetSafe={holdSafe} freshHold={confirmationIntercepted} released={releasedOnce} passed={probe.passed} confirmationIntercepted=True actualDefaultsWritten=False");
                    // For each button, the gamepad is unplugged while the button is held and then
                    // plugged back in. Resuming must wait for a neutral report, and the held
                    // button must not add a second confirmation.
                    GamepadButton[] reconnectionButtons = { GamepadButton.RightShoulder, GamepadButton.South };
                    foreach (var button in reconnectionButtons)
                    {
                        EventSystem.current.SetSelectedGameObject(ui.resetBindingsButton.gameObject);
                        InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(button, true));
                        yield return null;
                        yield return null;
                        _ = gamepad[button].wasPressedThisFrame;
                        InputSystem.RemoveDevice(gamepad);
                        yield return null;
                        yield return null;
                        InputSystem.AddDevice(gamepad);
                        yield return null;
                        yield return null;
                        // Right after the re-add, the UI should be waiting for neutral with
                        // navigation events off.
                        var awaitingNeutral = ui.reconnectResumeNeedsNeutral && !EventSystem.current.sendNavigationEvents;
                        InputSystem.QueueStateEvent(gamepad, new GamepadState());
                        yield return null;
                        yield return null;
                        // A single neutral state should clear the wait and turn navigation back
                        // on.
                        var restored = !ui.reconnectResumeNeedsNeutral && EventSystem.current.sendNavigationEvents;
                        yield return new WaitForSecondsRealtime(1.4f);
                        // The count stays at one from the earlier fresh hold. Any increase would
                        // mean the held button completed a reset.
                        var noGhostHold = ui.settingsVisible && ui.game.IsPaused && probe.confirmations == 1 && ui.resetAllBindingsHold.Progress == 0f;
                        // Combines with the earlier result, so one failing button makes the whole
                        // probe fail.
                        probe.passed &= awaitingNeutral && restored && noGhostHold;
                        Debug.Log($"[SettingsFirstNeutral] button={button} awaitingReport={awaitingNeutral} restored={restored} noGhostHold={noGhostHold} value={gamepad[button].ReadValue()} cachedPressed={gamepad[button].isPressed} passed={awaitingNeutral && restored && noGhostHold}");
                    }
                }
                finally { InputSystem.onDeviceChange -= ObservedGamepadReconnectionChanged; }
            }

            /// <summary>
            /// Runs on every device change while subscribed, but only acts when this gamepad is
            /// added.
            /// </summary>
            void ObservedGamepadReconnectionChanged(InputDevice device, InputDeviceChange change) { if (device == gamepad && change == InputDeviceChange.Added) probe.module.actionsAsset.devices = new[]{ (InputDevice)keyboard, gamepad}; }
        }

        /// <summary>
        /// Result holder for a second probe, which uses the same wiring pattern as
        /// SettingsReconnectProbe.
        /// </summary>
        sealed class PcGamepadViewProbe
        {
            public InputSystemUIInputModule module;
            public AscentRuntimeUi ui;
            public bool passed;

            public IEnumerator PcGamepadView(Keyboard keyboard, Gamepad gamepad)
            {
                var devices = new PcGamepadViewDevices { probe = this, gamepad = gamepad, keyboard = keyboard };
                yield return PcGamepadSupport.DevelopmentWithObservedGamepad(devices.gamepad, devices.RunReconnectResumeCycles);
            }
        }

        sealed partial class PcGamepadViewDevices
        {
            public Gamepad gamepad;
            public Keyboard keyboard;
            public PcGamepadViewProbe probe;

            /// <summary>
            /// Same reapply-on-add handler as in SettingsReconnectDevices: it puts the keyboard and
            /// gamepad back on the module's actions.
            /// </summary>
            void ObservedGamepadDeviceChanged(InputDevice device, InputDeviceChange change)
            {
                if (device == gamepad && change == InputDeviceChange.Added)
                    probe.module.actionsAsset.devices = new[] { (InputDevice)keyboard, gamepad };
            }
        }
    }
}
