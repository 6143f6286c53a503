/*
 * Tracks which input family drives the game and shares it through static state read by prompts,
 * deadzone filtering and rumble. Each frame Update scans every gamepad for meaningful input and
 * lets the one updated most recently claim ownership and its prompt family. Keyboard or mouse
 * input in the same frame then takes the scheme back. Device-change callbacks run a
 * disconnect/reconnect state machine that counts transitions, suppresses combat for one frame and
 * raises GamepadConnectionChanged. Rumble belongs to one device at a time on the registered
 * component, which stops it on expiry, owner change, focus loss, disable or device loss.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Bririno.Ascent
{
    /// <summary>
    /// Native PC controller support for the existing Input System bindings.
    /// It adds modern prompts and OS-level force feedback without wrapping the
    /// simulation or retaining network-owned objects.
    /// </summary>
    public sealed class PcGamepadSupport : MonoBehaviour
    {
        /// <summary>
        /// Settings key that LoadSettings reads the stick deadzone from and SetStickDeadzone writes
        /// it to.
        /// </summary>
        const string DeadzoneKey = "Ascent.GamepadDeadzone";

        /// <summary>
        /// Component that holds rumble state. Awake sets it, Pulse looks it up lazily when it is
        /// missing, and OnDestroy clears it only if it still points at the destroyed object.
        /// </summary>
        static PcGamepadSupport instance;
        /// <summary>
        /// Makes LoadSettings read the stored deadzone once per static lifetime, whichever of
        /// Awake, FilterStick or SetStickDeadzone runs first.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Time.frameCount of the last suppression. The starting value of -1 matches no frame, so
        /// IsCombatSuppressed starts false.
        /// </summary>
        static int suppressCombatFrame = -1;
        /// <summary>
        /// Device id of the pad that owns input, or -1 before any pad is seen. It is kept through a
        /// disconnect, so HandleDeviceChange and ActiveGamepad still refer to the lost pad.
        /// </summary>
        static int activeGamepadDeviceId = -1;
        /// <summary>
        /// Last device id and scheme written to the prompt log. RefreshGamepadLayout logs again
        /// only when either of them differs.
        /// </summary>
        static int reportedPromptDeviceId = -1;
        /// <summary>
        /// Gamepad family remembered at disconnect. It goes into the loss notification and is the
        /// fallback scheme on reconnect.
        /// </summary>
        static InputPromptScheme disconnectedScheme = InputPromptScheme.Xbox;
        /// <summary>
        /// Set between TransitionDisconnected and TransitionReconnected. While it is set,
        /// ActiveGamepad yields null and further disconnects are not counted.
        /// </summary>
        static bool awaitingGamepadReconnect;

        /// <summary>
        /// Realtime second at which the current pulse ends. 0 means no pulse is timed.
        /// </summary>
        float rumbleEndTime;
        /// <summary>
        /// Gamepad whose motors were last driven. Only this device is ever stopped, so a pulse on
        /// another pad must stop this one first.
        /// </summary>
        Gamepad rumbleDevice;
        static InputPromptScheme reportedPromptScheme;

        /// <summary>
        /// Radial deadzone used by FilterStick. It stays 0.18 until the stored value loads.
        /// </summary>
        public static float StickDeadzone { get; private set; } = 0.18f;
        /// <summary>
        /// Prompt family in use. KeyboardMouse also means that no gamepad owns input.
        /// </summary>
        public static InputPromptScheme ActiveScheme { get; private set; } = InputPromptScheme.KeyboardMouse;
        /// <summary>
        /// Raised on each disconnect and reconnect transition with the connected flag, the scheme
        /// and the display name, or "CONTROLLER" when the name is blank.
        /// </summary>
        public static event Action<bool, InputPromptScheme, string> GamepadConnectionChanged;

        /// <summary>True only while a physical gamepad supplied the most recent input.</summary>
        public static bool IsGamepadActive => ActiveGamepad != null;

        /// <summary>
        /// Resolves the tracked id to a live device on every read, so a removed or disabled pad
        /// gives null rather than a stale reference.
        /// </summary>
        internal static Gamepad ActiveGamepad
        {
            get
            {
                // Keyboard/mouse use or a pending reconnect hides the pad even though its id is
                // still tracked.
                if (ActiveScheme == InputPromptScheme.KeyboardMouse || awaitingGamepadReconnect)
                    return null;
                return InputSystem.GetDeviceById(activeGamepadDeviceId) is Gamepad g &&
                       g.added && g.enabled ? g : null;
            }
        }

        /// <summary>
        /// True during the frame in which combat input was suppressed.
        /// </summary>
        public static bool IsCombatSuppressed =>
            Time.frameCount == suppressCombatFrame;

        /// <summary>
        /// Refreshes the active device from the complete set of added gamepads
        /// and returns the gamepad that currently drives input, if any.
        /// </summary>
        internal static Gamepad PollActiveGamepad()
        {
            // Ownership is rescanned only while the component is active. Otherwise the last
            // tracked owner is resolved as it stands.
            if (instance != null && instance.isActiveAndEnabled)
                RefreshGamepadActivity();
            return ActiveGamepad;
        }

        /// <summary>
        /// The controller diagnostic strip belongs to desktop debug builds only.
        /// </summary>
        public static bool DiagnosticsEligible => Debug.isDebugBuild && !Application.isMobilePlatform;

        public static bool IsUiCombatBlocked => uiCombatBlocked;
        internal static int TrackedGamepadDeviceId => activeGamepadDeviceId;
        public static bool IsGamepadReconnectPending => awaitingGamepadReconnect;
        public static int GamepadDisconnects { get; private set; }
        public static int GamepadReconnects { get; private set; }
        static bool uiCombatBlocked;

        void Awake()
        {
            // The newest component becomes the shared instance. OnDestroy undoes the device-change
            // subscription made below.
            instance = this;
            LoadSettings();
            InputSystem.onDeviceChange += HandleDeviceChange;
        }

        void Update()
        {
            RefreshGamepadActivity();

            // Any key press counts as keyboard use.
            var keyboardTouch = Keyboard.current?.anyKey.wasPressedThisFrame ?? false;
            var mouse = Mouse.current;
            // The mouse counts when its squared delta exceeds 3 (about 1.7 units of movement) on a
            // frame with no fresh left click, or on a right click. A left click alone never
            // switches the scheme.
            var mouseTouch = mouse != null &&
                             ((mouse.delta.ReadValue().sqrMagnitude > 3f && !mouse.leftButton.wasPressedThisFrame) ||
                              mouse.rightButton.wasPressedThisFrame);
            // Runs after RefreshGamepadActivity, so keyboard or mouse input in the same frame as
            // pad input wins the scheme. The tracked pad id is left in place.
            if (keyboardTouch || mouseTouch) ActiveScheme = InputPromptScheme.KeyboardMouse;

            // Expiry uses realtime, so pulses end on schedule whatever the time scale.
            UpdateRumble();
        }

        /// <summary>
        /// Picks, among pads with meaningful input this frame, the one with the latest update time;
        /// ties go to Gamepad.current. A pad that only reports resting or near-zero values never
        /// takes ownership.
        /// </summary>
        internal static void RefreshGamepadActivity()
        {
            Gamepad activeEdge = null;
            foreach (var g in Gamepad.all)
            {
                // Pads that are removed, disabled or silent this frame are skipped.
                if (!g.added || !g.enabled || !g.wasUpdatedThisFrame) continue;
                // A squared threshold of 0.04 means a tilt above 0.2. For example (0.15, 0.15)
                // gives 0.045 and counts, while (0.1, 0.1) gives 0.02 and does not.
                bool hasMotion = g.leftStick.ReadValue().sqrMagnitude > 0.04f ||
                                 g.rightStick.ReadValue().sqrMagnitude > 0.04f;
                // Face, menu and shoulder buttons count only on the frame they are pressed, so
                // holding one does not keep reclaiming ownership. The d-pad counts for as long as
                // it is held.
                bool hasButton = g.buttonSouth.wasPressedThisFrame ||
                                 g.buttonEast.wasPressedThisFrame ||
                                 g.buttonWest.wasPressedThisFrame ||
                                 g.buttonNorth.wasPressedThisFrame ||
                                 g.startButton.wasPressedThisFrame ||
                                 g.selectButton.wasPressedThisFrame ||
                                 g.leftShoulder.wasPressedThisFrame ||
                                 g.rightShoulder.wasPressedThisFrame ||
                                 g.dpad.ReadValue().sqrMagnitude > 0.1f;
                // A trigger must pass 0.15, so the .01 trigger that the rumble probe queues leaves
                // a pad neutral.
                bool hasTrigger = g.leftTrigger.ReadValue() > 0.15f ||
                                  g.rightTrigger.ReadValue() > 0.15f;
                if (!(hasMotion || hasButton || hasTrigger)) continue;
                // A strictly later update wins, and an equal time wins only for Gamepad.current.
                // Otherwise the earlier candidate is kept.
                if (activeEdge == null ||
                    (g.lastUpdateTime > activeEdge.lastUpdateTime ||
                     (g.lastUpdateTime == activeEdge.lastUpdateTime && g == Gamepad.current)))
                    activeEdge = g;
            }
            // With no qualifying pad, the previous owner and scheme stay as they are.
            if (activeEdge != null) RefreshGamepadLayout(activeEdge);
        }

        void UpdateRumble()
        {
            // An end time of 0 means nothing is timed, so a pulse that is already stopped is not
            // stopped again.
            if (rumbleEndTime > 0f && Time.realtimeSinceStartup >= rumbleEndTime) StopRumble();
        }

        static void LoadSettings()
        {
            if (loaded) return;
            loaded = true;
            // Passes the same .18, .05 and .4 values as SetStickDeadzone, so the two paths must
            // change together.
            StickDeadzone = SettingsPersistence.ReadFloat(DeadzoneKey, .18f, .05f, .4f);
        }

        static InputPromptScheme SchemeFor(Gamepad gamepad)
        {
            // A null pad defaults to the Xbox family.
            if (gamepad == null) return InputPromptScheme.Xbox;
            // Joins the display name, product and manufacturer with spaces so a keyword in any of
            // them matches. Null parts become empty.
            var identity = (gamepad.displayName ?? string.Empty) + " " +
                           (gamepad.description.product ?? string.Empty) + " " +
                           (gamepad.description.manufacturer ?? string.Empty);
            return SchemeForIdentity(identity);
        }

        static InputPromptScheme SchemeForIdentity(string identity)
        {
            // Lowercases invariantly so matches ignore case; "XBOX WIRELESS CONTROLLER Microsoft"
            // still matches xbox.
            identity = (identity ?? string.Empty).ToLowerInvariant();
            // Order matters here. Steam Deck is tested first, so "Steam Deck Xbox 360 Emulated
            // Controller" is not taken as Xbox.
            if (identity.Contains("steam deck") || identity.Contains("neptune"))
                return InputPromptScheme.SteamDeck;
            // Unified XInput-compatible pads must not inherit the face-label fallback.
            if (identity.Contains("xbox") || identity.Contains("xinput"))
                return InputPromptScheme.Xbox;
            // Reached only after the xbox test fails, so "Xbox Wireless Controller" stays Xbox
            // while a bare "Wireless Controller" becomes PlayStation.
            if (identity.Contains("dualshock") || identity.Contains("dualsense") ||
                identity.Contains("playstation") || identity.Contains("wireless controller"))
                return InputPromptScheme.PlayStation;
            // Unknown names, null and empty identities all fall back to Xbox.
            return InputPromptScheme.Xbox;
        }

        static void RefreshGamepadLayout(Gamepad gamepad)
        {
            // Makes the given pad the owner, takes its family, logs prompt labels when something
            // changed, and ends a pending reconnect.
            if (gamepad == null) return;
            // A pulse on the previous owner stops before ownership moves, so two pads are not left
            // rumbling.
            if (activeGamepadDeviceId != gamepad.deviceId) StopRumble();
            activeGamepadDeviceId = gamepad.deviceId;
            ActiveScheme = SchemeFor(gamepad);
            // Logs only when the device or family changes, so steady input on one pad does not log
            // every frame.
            if (reportedPromptDeviceId != gamepad.deviceId || reportedPromptScheme != ActiveScheme)
            {
                reportedPromptDeviceId = gamepad.deviceId;
                reportedPromptScheme = ActiveScheme;
                Debug.Log($"[GamepadPromptDevice] name='{gamepad.displayName}' family={ActiveScheme} attack={AscentInputRouter.PromptLabel(RebindableAction.Attack, ActiveScheme)} dash={AscentInputRouter.PromptLabel(RebindableAction.Dash, ActiveScheme)} skill={AscentInputRouter.PromptLabel(RebindableAction.Skill, ActiveScheme)} revive={AscentInputRouter.PromptLabel(RebindableAction.Revive, ActiveScheme)}");
            }
            // Input from any pad ends a pending reconnect, not only input from the pad that was
            // lost.
            if (awaitingGamepadReconnect)
                TransitionReconnected(ActiveScheme, gamepad.displayName, gamepad.deviceId);
        }

        static void HandleDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // Non-gamepad devices are ignored.
            if (!(device is Gamepad gamepad)) return;
            // Rumble stops when the rumbling pad is removed, disabled or disconnected, whichever
            // pad owns input.
            if (instance != null && instance.rumbleDevice == gamepad &&
                (change == InputDeviceChange.Removed || change == InputDeviceChange.Disabled ||
                 change == InputDeviceChange.Disconnected))
                StopRumble();
            // A disconnect starts only when the tracked owner is lost while a gamepad scheme is
            // active. Losing a spare pad, or losing a pad during keyboard use, changes nothing
            // here.
            if ((change == InputDeviceChange.Disconnected || change == InputDeviceChange.Removed) &&
                ActiveScheme != InputPromptScheme.KeyboardMouse &&
                gamepad.deviceId == activeGamepadDeviceId)
                TransitionDisconnected(gamepad.displayName, gamepad.deviceId);
            else if ((change == InputDeviceChange.Reconnected || change == InputDeviceChange.Added) &&
                     awaitingGamepadReconnect)
                TransitionReconnected(SchemeFor(gamepad), gamepad.displayName, gamepad.deviceId);
        }

        static void TransitionDisconnected(string displayName, int deviceId)
        {
            // Returns early while a reconnect is pending, so repeated Removed and Disconnected
            // events count a single disconnect.
            if (awaitingGamepadReconnect) return;
            // Remembers the lost family for the notification and for the reconnect fallback.
            disconnectedScheme = ActiveScheme == InputPromptScheme.KeyboardMouse ? InputPromptScheme.Xbox : ActiveScheme;
            awaitingGamepadReconnect = true;
            // Keeps the lost pad's id so ActiveGamepad and later events still refer to it.
            activeGamepadDeviceId = deviceId;
            ActiveScheme = InputPromptScheme.KeyboardMouse;
            // Clears transient player input so that actions held on the lost pad end this frame.
            SuppressCombatForCurrentFrame();
            StopRumble();
            GamepadDisconnects++;
            GamepadConnectionChanged?.Invoke(false, disconnectedScheme,
                string.IsNullOrWhiteSpace(displayName) ? "CONTROLLER" : displayName);
        }

        static void TransitionReconnected(InputPromptScheme scheme, string displayName, int deviceId)
        {
            // Ignored unless a disconnect is pending, so duplicate Added and Reconnected events
            // count a single reconnect.
            if (!awaitingGamepadReconnect) return;
            awaitingGamepadReconnect = false;
            // A KeyboardMouse argument is replaced by the family remembered at disconnect.
            ActiveScheme = scheme == InputPromptScheme.KeyboardMouse ? disconnectedScheme : scheme;
            // Takes the id of whichever pad came back, which may not be the pad that was lost.
            activeGamepadDeviceId = deviceId;
            SuppressCombatForCurrentFrame();
            GamepadReconnects++;
            GamepadConnectionChanged?.Invoke(true, ActiveScheme,
                string.IsNullOrWhiteSpace(displayName) ? "CONTROLLER" : displayName);
        }

        public static Vector2 FilterStick(Vector2 value)
        {
            // Loads the stored deadzone first, so filtering can run before any component's Awake.
            LoadSettings();
            float m = value.magnitude;
            // Magnitudes at or inside the deadzone return zero; equality counts as inside.
            if (m <= StickDeadzone) return Vector2.zero;
            // Rescales the remaining travel to 0..1 and keeps the direction. With a deadzone of
            // 0.18, a magnitude of 0.59 gives (0.59 − 0.18) / 0.82 = 0.5, and anything past full
            // travel clamps to 1.
            return value.normalized * Mathf.Clamp01((m - StickDeadzone) / (1f - StickDeadzone));
        }

        public static void SetStickDeadzone(float value)
        {
            LoadSettings();
            // Uses the same .18, .05 and .4 values as LoadSettings, so the runtime value and the
            // stored value stay consistent.
            StickDeadzone = SettingsValueSafety.FiniteRange(value, .18f, .05f, .4f);
            SettingsPersistence.SetFloat(DeadzoneKey, StickDeadzone);
        }

        /// <summary>
        /// Marks the current frame as combat-suppressed and clears the
        /// player's transient input.
        /// </summary>
        public static void SuppressCombatForCurrentFrame()
        {
            // Suppression lasts only while Time.frameCount is unchanged. Later frames read
            // IsCombatSuppressed as false with no reset needed.
            suppressCombatFrame = Time.frameCount;
            // Found by a scene search on every call. With no game or player, only the frame marker
            // is set.
            var game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            game?.Player?.ClearTransientInput();
        }

        public static void SetUiCombatBlocked(bool blocked)
        {
            // Repeated calls with the same value change nothing and do not suppress again.
            if (uiCombatBlocked == blocked) return;
            uiCombatBlocked = blocked;
            SuppressCombatForCurrentFrame();
        }

        public static string CombatGuide
        {
            get
            {
                // Steam Deck counts as a gamepad here and gets the MENU label.
                bool gamepad = ActiveScheme != InputPromptScheme.KeyboardMouse;
                string move = gamepad ? "L스틱" : "WASD";
                string aim = gamepad ? "R스틱" : "이동 방향";
                // Shows OPTIONS only for PlayStation, MENU for other pads and ESC for keyboard.
                string menu = ActiveScheme == InputPromptScheme.PlayStation ? "OPTIONS" : (gamepad ? "MENU" : "ESC");
                // Korean single-line guide. The attack, dash, skill and revive labels come from
                // AscentInputRouter for the current scheme.
                return $"이동: {move}  ·  조준: {aim}  ·  공격: {AscentInputRouter.CombatInstructionPromptLabel(RebindableAction.Attack, ActiveScheme)}  ·  대시: {AscentInputRouter.CombatInstructionPromptLabel(RebindableAction.Dash, ActiveScheme)}  ·  스킬: {AscentInputRouter.CombatInstructionPromptLabel(RebindableAction.Skill, ActiveScheme)}  ·  소생: {AscentInputRouter.RescueDirectionPromptLabel(ActiveScheme)} 길게 누르기  ·  메뉴: {menu}";
            }
        }

        /// <summary>
        /// Two-line variant of the combat guide.
        /// </summary>
        public static string CompactCombatGuide
        {
            get
            {
                // Same labels as CombatGuide split over two lines, so the two getters must change
                // together.
                bool gamepad = ActiveScheme != InputPromptScheme.KeyboardMouse;
                string move = gamepad ? "L스틱" : "WASD";
                string aim = gamepad ? "R스틱" : "이동 방향";
                string menu = ActiveScheme == InputPromptScheme.PlayStation ? "OPTIONS" : (gamepad ? "MENU" : "ESC");
                return $"이동 {move} · 조준 {aim} · 공격 {AscentInputRouter.CombatInstructionPromptLabel(RebindableAction.Attack, ActiveScheme)}\n대시 {AscentInputRouter.CombatInstructionPromptLabel(RebindableAction.Dash, ActiveScheme)} · 스킬 {AscentInputRouter.CombatInstructionPromptLabel(RebindableAction.Skill, ActiveScheme)} · 소생 {AscentInputRouter.RescueDirectionPromptLabel(ActiveScheme)} 길게 누르기 · 메뉴 {menu}";
            }
        }

        public static void Pulse(float lowFrequency, float highFrequency, float duration)
        {
            // Nothing happens while haptics are off.
            if (!CombatFeedback.HapticsEnabled) return;
            // Rescans first so the pad that just produced input gets the pulse.
            RefreshGamepadActivity();
            var device = ActiveGamepad;
            // No pulse during keyboard use, a pending reconnect, or when the owner is removed or
            // disabled. No spare pad is used instead.
            if (device == null) return;
            // Falls back to a scene search when Awake has not yet registered a component.
            if (instance == null) instance = FindFirstObjectByType<PcGamepadSupport>();
            if (instance == null) return;
            instance.StartRumble(device, lowFrequency, highFrequency, duration);
        }

        void StartRumble(Gamepad device, float lowFrequency, float highFrequency, float duration)
        {
            // Refuses removed or disabled devices, so no owner is recorded for them.
            if (device == null || !device.added || !device.enabled) return;
            // Switching targets stops the old pad and resets the end time to 0, so the Max below
            // only lengthens pulses on the same pad.
            if (rumbleDevice != device) StopRumble();
            rumbleDevice = device;
            device.SetMotorSpeeds(Mathf.Clamp01(lowFrequency), Mathf.Clamp01(highFrequency));
            // Duration is clamped to .03–.5 s, and a shorter pulse on the same pad never cuts a
            // longer one short. A .5 s pulse followed by a .03 s pulse still ends .5 s after the
            // first.
            rumbleEndTime = Mathf.Max(rumbleEndTime, Time.realtimeSinceStartup + Mathf.Clamp(duration, .03f, .5f));
        }

        static void StopRumble()
        {
            // Clears ownership before it touches the device, and sends no motor command when
            // nothing was rumbling.
            if (instance == null) return;
            var device = instance.rumbleDevice;
            instance.rumbleDevice = null;
            instance.rumbleEndTime = 0f;
            if (device == null) return;
            device.SetMotorSpeeds(0f, 0f);
        }

        void OnApplicationFocus(bool focused)
        {
            // Losing focus stops the motors, so a pad does not keep rumbling in the background.
            if (!focused) StopRumble();
        }

        /// <summary>
        /// Also runs when the rumble probe toggles enabled.
        /// </summary>
        void OnDisable() => StopRumble();

        /// <summary>
        /// Runs a check with the given gamepad as the active device and restores
        /// the prompt, hotplug and suppression state afterwards.
        /// </summary>
        public static IEnumerator DevelopmentWithObservedGamepad(Gamepad gamepad,
                                                                 Func<IEnumerator> check)
        {
            // Because this is an iterator, the body, snapshot included, runs only when the
            // coroutine is first advanced, not when the method is called.
            var scheme = ActiveScheme;
            int id = activeGamepadDeviceId;
            bool pending = awaitingGamepadReconnect;
            var disconnected = disconnectedScheme;
            int disconnects = GamepadDisconnects;
            int reconnects = GamepadReconnects;
            int frame = suppressCombatFrame;
            try
            {
                // Forces the Xbox family and a clear reconnect flag so ActiveGamepad resolves the
                // given pad while check runs.
                ActiveScheme = InputPromptScheme.Xbox;
                activeGamepadDeviceId = gamepad.deviceId;
                awaitingGamepadReconnect = false;
                // Yields the nested enumerator so a Unity coroutine runner waits for check before
                // the finally block restores state.
                yield return check();
            }
            finally
            {
                // Puts back every value saved above, including both counters and the suppression
                // frame.
                ActiveScheme = scheme;
                activeGamepadDeviceId = id;
                awaitingGamepadReconnect = pending;
                disconnectedScheme = disconnected;
                GamepadDisconnects = disconnects;
                GamepadReconnects = reconnects;
                suppressCombatFrame = frame;
            }
        }

        static void RumbleCheck(string label, bool valid, ref int cases, ref bool passed)
        {
            // Each call adds one case and ANDs its result, so one failure fails the probe while
            // the log still records every outcome.
            cases++;
            passed &= valid;
            Debug.Log($"[GamepadRumbleOwnership] case={label} passed={valid}");
        }

        /// <summary>
        /// Exercises a complete second pad through lifecycle, transfer, disable and
        /// fallback paths without changing real prompt scheme or reconnect state.
        /// </summary>
        public static IEnumerator DevelopmentProbeRumbleOwnership(Action<bool> completed)
        {
            // Without validation enabled or a live component, the probe reports failure at once.
            if (!DevelopmentStorageScope.RunLoopValidation || instance == null)
            {
                completed(false);
                yield break;
            }
            var behavior = instance;
            // Enabled flag, current pad, scheme, reconnect flag, owner id and haptics are saved
            // for the finally block.
            bool enabled = behavior.enabled;
            var activeDevice = Gamepad.current;
            var scheme = ActiveScheme;
            bool pending = awaitingGamepadReconnect;
            int device = activeGamepadDeviceId;
            bool haptics = CombatFeedback.HapticsEnabled;
            AscentRumbleProbeGamepad first = null, second = null;
            bool passed = true;
            int cases = 0;
            try
            {
                // Disabling runs OnDisable, which stops any live pulse. It also stops Update from
                // rescanning or expiring rumble, so the steps below call UpdateRumble by hand.
                behavior.enabled = false;
                awaitingGamepadReconnect = false;
                // Two probe pads let ownership move between distinct devices.
                first = InputSystem.AddDevice<AscentRumbleProbeGamepad>();
                second = InputSystem.AddDevice<AscentRumbleProbeGamepad>();

                // A moot stop is not recorded as an SDL command.
                behavior.StartRumble(first, 0.4f, 0.6f, 0.03f);
                // Making the second pad current checks that StopRumble targets the rumbling pad,
                // not Gamepad.current.
                second.MakeCurrent();
                StopRumble();
                RumbleCheck("stop-original-owner",
                            first.IsStopped && second.Commands == 0,
                            ref cases, ref passed);

                // The .03 s pulse on the second pad stops the first pad and resets the end time.
                // The second pulse therefore ends after .03 s instead of inheriting .5 s.
                behavior.StartRumble(first, 0.4f, 0.6f, 0.50f);
                behavior.StartRumble(second, 0.3f, 0.5f, 0.03f);
                Debug.Log($"[RumbleProbeDevices] focused={Application.isFocused} firstEnabled={first.enabled} secondEnabled={second.enabled} firstCommands={first.Commands} secondCommands={second.Commands}");
                RumbleCheck("transfer-owner",
                            first.IsStopped && !second.IsStopped,
                            ref cases, ref passed);
                first.MakeCurrent();
                // Waits .05 realtime seconds, past the .03 s pulse, so the manual UpdateRumble
                // below finds it expired.
                yield return new WaitForSecondsRealtime(.05f);

                behavior.UpdateRumble();
                RumbleCheck("expire-original-owner",
                            second.IsStopped && behavior.rumbleDevice == null,
                            ref cases, ref passed);

                behavior.StartRumble(first, 0.4f, 0.6f, 0.50f);
                second.MakeCurrent();
                // Focus loss and component disable must each stop a fresh .5 s pulse.
                behavior.OnApplicationFocus(false);
                RumbleCheck("focus-loss", first.IsStopped, ref cases, ref passed);
                behavior.StartRumble(first, 0.4f, 0.6f, 0.50f);
                behavior.OnDisable();
                RumbleCheck("component-disable", first.IsStopped, ref cases, ref passed);

                behavior.StartRumble(first, 0.4f, 0.6f, 0.50f);
                // With the scheme on KeyboardMouse, disabling the rumbling pad must stop it
                // through HandleDeviceChange without starting a disconnect.
                ActiveScheme = InputPromptScheme.KeyboardMouse;
                InputSystem.DisableDevice(first, keepSendingEvents: false);
                RumbleCheck("device-disable-keyboard-active",
                            first.IsStopped && behavior.rumbleDevice == null,
                            ref cases, ref passed);
                // StartRumble refuses the disabled pad, so no owner is recorded.
                behavior.StartRumble(first, 0.4f, 0.6f, 0.50f);
                RumbleCheck("disabled-device-rejects-pulse",
                            first.IsStopped && behavior.rumbleDevice == null,
                            ref cases, ref passed);
                InputSystem.EnableDevice(first);
                behavior.StartRumble(first, 0.4f, 0.6f, 0.50f);
                second.MakeCurrent();
                // Removal stops the pulse, and the KeyboardMouse scheme keeps it from counting as
                // a disconnect.
                InputSystem.RemoveDevice(first);
                RumbleCheck("device-remove-keyboard-active",
                            first.IsStopped && behavior.rumbleDevice == null,
                            ref cases, ref passed);
                // Re-adding raises Added with no pending reconnect, so neither state nor rumble
                // comes back.
                InputSystem.AddDevice(first);
                RumbleCheck("readd-does-not-restart",
                            first.IsStopped && behavior.rumbleDevice == null,
                            ref cases, ref passed);

                // From here the component runs normally, so Update performs the ownership scans.
                // Haptics are forced on so Pulse is not gated.
                CombatFeedback.SetHaptics(true);
                behavior.enabled = true;
                // The first pad gets full right stick (squared 1 > .04), while the second gets a
                // .01 trigger under the .15 threshold, so only the first can take ownership.
                InputSystem.QueueStateEvent(first, new GamepadState
                {
                    rightStick = Vector2.right
                });
                InputSystem.QueueStateEvent(second, new GamepadState
                {
                    leftTrigger = .01f
                });
                // Two frames let the queued events be processed and Update run on them.
                yield return null;
                yield return null;

                // The pulse must land on the first pad, even though the neutral second pad is
                // Gamepad.current.
                Pulse(.4f, .6f, .5f);
                RumbleCheck("public-pulse-ignores-neutral-spare",
                            activeGamepadDeviceId == first.deviceId &&
                            Gamepad.current == second &&
                            !first.IsStopped && second.IsStopped,
                            ref cases, ref passed);

                // The first pad goes back to neutral while the second moves its right stick, so
                // the next scan hands ownership to the second pad.
                InputSystem.QueueStateEvent(first, new GamepadState(),
                                            eventTime: -1.0);
                InputSystem.QueueStateEvent(second, new GamepadState
                {
                    rightStick = Vector2.left
                });
                yield return null;
                yield return null;

                // The owner change runs the StopRumble in RefreshGamepadLayout, which ends the
                // first pad's pulse. The second pad never rumbled.
                RumbleCheck("owner-transfer-stops-old-pulse",
                            activeGamepadDeviceId == second.deviceId &&
                            first.IsStopped && second.IsStopped,
                            ref cases, ref passed);

                // A later neutral slot must not reactivate or invent a second
                // rumble owner; an enabled, neutral device remains settable.
                InputSystem.QueueStateEvent(first, new GamepadState
                {
                    leftTrigger = .01f
                });
                yield return null;
                yield return null;
                // The pulse goes to the owner, the second pad, even though the first pad is now
                // Gamepad.current.
                Pulse(.3f, .5f, .5f);
                RumbleCheck("public-pulse-follows-new-owner",
                            activeGamepadDeviceId == second.deviceId &&
                            Gamepad.current == first &&
                            first.IsStopped && !second.IsStopped,
                            ref cases, ref passed);

                // Disabling the rumbling owner stops it. Pulse then finds ActiveGamepad null and
                // must not fall back to the first pad.
                InputSystem.DisableDevice(second, keepSendingEvents: false);
                Pulse(.3f, .5f, .5f);
                RumbleCheck("disabled-owner-no-spare-fallback",
                            first.IsStopped && second.IsStopped &&
                            behavior.rumbleDevice == null,
                            ref cases, ref passed);
            }
            finally
            {
                // Disabling again stops rumble and the scans while the probe pads are torn down.
                behavior.enabled = false;
                StopRumble();
                // With KeyboardMouse active and no pending reconnect, removing the probe pads
                // below cannot start a disconnect transition.
                ActiveScheme = InputPromptScheme.KeyboardMouse;
                awaitingGamepadReconnect = false;
                if (first != null && first.added) InputSystem.RemoveDevice(first);
                if (second != null && second.added) InputSystem.RemoveDevice(second);
                // The probe layout is removed only after both of its devices are gone.
                InputSystem.RemoveLayout(nameof(AscentRumbleProbeGamepad));
                // The saved state is put back only after teardown, so the removal events above ran
                // against the neutral state.
                activeDevice?.MakeCurrent();
                ActiveScheme = scheme;
                awaitingGamepadReconnect = pending;
                activeGamepadDeviceId = device;
                CombatFeedback.SetHaptics(haptics);
                behavior.enabled = enabled;
            }
            // Success needs every check to pass and exactly 13 to have run, so a skipped step also
            // fails.
            completed(passed && cases == 13);
        }

        public static bool DevelopmentWithPromptScheme(InputPromptScheme scheme, Func<bool> check)
        {
            var a = ActiveScheme;
            // The original scheme comes back even if check throws.
            try { ActiveScheme = scheme; return check(); }
            finally { ActiveScheme = a; }
        }

        /// <summary>
        /// Exercises the disconnect/reconnect state machines with a simulated
        /// device id.
        /// </summary>
        public static bool DevelopmentProbeHotplugTransitions()
        {
            var a = ActiveScheme; int d = activeGamepadDeviceId;
            bool p = awaitingGamepadReconnect;
            int disconnects = GamepadDisconnects, reconnects = GamepadReconnects;
            // Starts from an Xbox owner with a made-up id and no pending reconnect.
            ActiveScheme = InputPromptScheme.Xbox; activeGamepadDeviceId = 4242;
            awaitingGamepadReconnect = false;
            TransitionDisconnected("DEVELOPMENT PAD", 4242);
            // The disconnect must hand prompts to keyboard and count once.
            bool out1 = awaitingGamepadReconnect && ActiveScheme == InputPromptScheme.KeyboardMouse && GamepadDisconnects == disconnects + 1;
            TransitionReconnected(InputPromptScheme.PlayStation, "DEVELOPMENT PAD", 4242);
            // The reconnect with an explicit PlayStation scheme must resume on that family and
            // count once.
            bool resumed = !awaitingGamepadReconnect && ActiveScheme == InputPromptScheme.PlayStation && GamepadReconnects == reconnects + 1;
            // Only the scheme, id and reconnect flag are restored. The transitions above also
            // raised GamepadConnectionChanged and suppressed combat for this frame.
            ActiveScheme = a; activeGamepadDeviceId = d;
            awaitingGamepadReconnect = p;
            return out1 && resumed;
        }

        /// <summary>
        /// Verifies that prompt-family detection covers null identifiers,
        /// Microsoft and generic XInput devices, DualShock and DualSense values,
        /// and SDL's distinct Steam Deck identity.
        /// </summary>
        public static bool DevelopmentProbePromptFamilies()
        {
            (string Identity, InputPromptScheme Expected)[] cases =
            {
                (null, InputPromptScheme.Xbox),
                (string.Empty, InputPromptScheme.Xbox),
                ("Generic USB Gamepad", InputPromptScheme.Xbox),
                ("Xbox Wireless Controller", InputPromptScheme.Xbox),
                ("XBOX WIRELESS CONTROLLER Microsoft", InputPromptScheme.Xbox),
                ("Xbox One Controller", InputPromptScheme.Xbox),
                ("Xbox Elite Wireless Controller Series 2", InputPromptScheme.Xbox),
                ("XInput Controller", InputPromptScheme.Xbox),
                ("Sony DualSense Wireless Controller", InputPromptScheme.PlayStation),
                ("DUALSHOCK 4 Wireless Controller", InputPromptScheme.PlayStation),
                ("PlayStation 5 Controller", InputPromptScheme.PlayStation),
                ("Wireless Controller", InputPromptScheme.PlayStation),
                ("Valve Steam Deck Controller Neptune", InputPromptScheme.SteamDeck),
                ("Steam Deck Xbox 360 Emulated Controller", InputPromptScheme.SteamDeck),
                ("NEPTUNE", InputPromptScheme.SteamDeck)
            };
            // Runs every sample through SchemeForIdentity and warns on each mismatch. The probe
            // passes only if all samples match.
            int passed = 0;
            foreach (var sample in cases)
            {
                var actual = SchemeForIdentity(sample.Identity);
                if (actual == sample.Expected) passed++;
                else Debug.LogWarning($"[GamepadPromptFamilyMismatch] identity='{sample.Identity}' expected={sample.Expected} actual={actual}");
            }
            bool valid = passed == cases.Length;
            Debug.Log($"[GamepadPromptFamilies] matched={passed}/{cases.Length} passed={valid}");
            return valid;
        }

        void OnDestroy()
        {
            // Unsubscribes the static handler so device events no longer reach a destroyed
            // component.
            InputSystem.onDeviceChange -= HandleDeviceChange;
            StopRumble();
            // Clears the shared instance only if it is this component, so destroying a stale
            // duplicate does not unregister the live one.
            if (instance == this) instance = null;
        }
    }
}
