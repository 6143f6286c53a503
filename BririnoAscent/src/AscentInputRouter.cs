/*
 * Builds one gameplay action map in code, with keyboard/mouse and gamepad bindings, and exposes it
 * through static helpers for reading input and building prompt labels. It also runs interactive
 * rebinding for the attack, dash, skill and revive actions. Awake claims the single instance,
 * builds the actions, restores saved overrides from PlayerPrefs and only then enables the map;
 * every static helper reaches that instance through Current. A rebind stores its state in the
 * rebind* fields and disables the action. It then either starts an Input System rebinding
 * operation or lets Update poll devices on mobile. Every ending passes through FinishRebind, which
 * clears that state, re-enables the action, saves and calls back. The Development* helpers save
 * the overrides as JSON, apply temporary bindings or devices, and restore the JSON in a finally
 * block.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Bririno.Ascent
{
    public sealed class AscentInputRouter : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the whole map's override JSON. LoadOverrides, SaveOverrides and
        /// ResetBindings all use it, so renaming it leaves previously stored bindings unread.
        /// </summary>
        private const string OverridesKey = "Ascent.InputBindingOverrides.v1";
        /// <summary>
        /// A rebind that receives no accepted input within this many unscaled seconds is cancelled
        /// by Update. DevelopmentProbeRebindSafety also checks this value.
        /// </summary>
        private const float RebindTimeoutSeconds = 10f;
        /// <summary>
        /// The one live router. Awake sets it, OnDestroy clears it, and Current fills it lazily.
        /// </summary>
        private static AscentInputRouter instance;
        private InputActionMap gameplay;
        private InputAction move;
        private InputAction aim;
        private InputAction attack;
        private InputAction dash;
        private InputAction skill;
        private InputAction revive;
        private InputAction focus;
        private InputAction rally;
        private InputAction danger;
        private InputAction pause;
        /// <summary>
        /// Set only on the desktop path. It stays null for a mobile rebind, and Update and
        /// CancelRebind use that null to tell the two paths apart.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation rebindOperation;
        /// <summary>
        /// Mobile rebind state: whether the poll accepts gamepad buttons or keyboard keys, and the
        /// frame the rebind began on, which the poll skips.
        /// </summary>
        private bool mobileRebindGamepad;
        private int mobileRebindStartFrame;
        private InputAction rebindAction;
        /// <summary>
        /// Caller's callback, which receives the result message. OnDestroy nulls it so that no
        /// callback fires during teardown.
        /// </summary>
        private Action<string> rebindCompleted;
        /// <summary>
        /// FinishRebind does not reset this, so ActiveRebindAction keeps reporting the last target
        /// after a rebind ends.
        /// </summary>
        private RebindableAction rebindTarget;
        /// <summary>
        /// Starts at -1 so RebindEndedThisFrame cannot match a real frame before the first rebind
        /// has finished.
        /// </summary>
        private int rebindCompletedFrame = -1;
        /// <summary>
        /// Index into rebindAction.bindings of the binding being changed. It is -1 when idle.
        /// </summary>
        private int rebindBindingIndex = -1;
        /// <summary>
        /// The binding's override path before the rebind began. It is null or empty when the
        /// binding had none, which RestorePreviousBinding treats as "remove the override".
        /// </summary>
        private string rebindPreviousOverride;
        /// <summary>
        /// Set to the cancel text when a rebind begins or is cancelled. Update replaces it with the
        /// timeout text before cancelling, so FinishCanceledRebind reports the right cause.
        /// </summary>
        private string rebindCancelMessage;
        /// <summary>
        /// Absolute Time.unscaledTime deadline. Because it uses unscaled time, a paused time scale
        /// does not stop the countdown.
        /// </summary>
        private float rebindDeadline;

        /// <summary>
        /// A non-null rebindAction is the single "rebind in progress" flag. Every rebind entry
        /// point and probe checks it before touching bindings.
        /// </summary>
        public static bool IsRebinding => instance?.rebindAction != null;
        /// <summary>
        /// True only during the frame in which FinishRebind ran. This lets callers ignore that
        /// frame's button press as gameplay input.
        /// </summary>
        public static bool RebindEndedThisFrame => instance != null && instance.rebindCompletedFrame == Time.frameCount;
        public static RebindableAction ActiveRebindAction => instance?.rebindTarget ?? default(RebindableAction);
        /// <summary>
        /// Example: 10 seconds after a start at t=100, the deadline is 110; at t=103.5 this reports
        /// 6.5. After the deadline it reports 0, and when idle it reports 0.
        /// </summary>
        public static float RebindRemainingSeconds => instance == null || instance.rebindAction == null
            ? 0f
            : Mathf.Max(0f, instance.rebindDeadline - Time.unscaledTime);
        /// <summary>
        /// Process-wide counters that the code below only ever increments. Each one records how a
        /// rebind or reset ended.
        /// </summary>
        public static int RebindConflictsRejected { get; private set; }
        public static int RebindReservedRejected { get; private set; }
        public static int RebindTimeouts { get; private set; }
        public static int RebindCompletions { get; private set; }
        public static int ProfileBindingResets { get; private set; }
        public static int AllBindingResets { get; private set; }
        /// <summary>
        /// Set by LoadOverrides when the stored JSON could not be applied and defaults were used.
        /// It is cleared again once a later save or reset succeeds.
        /// </summary>
        public static bool BindingsRecoveredOnLoad { get; private set; }
        public static string RecoveryNotice => "입력 설정 복구 · 기본 조작 적용";

        /// <summary>
        /// Any enum value other than attack, dash or skill falls to the revive label, matching
        /// ActionFor's default branch. ValidateCandidate builds its conflict message from this
        /// label.
        /// </summary>
        public static string ActionLabel(RebindableAction action)
            => action switch { RebindableAction.Attack => "공격", RebindableAction.Dash => "대시", RebindableAction.Skill => "스킬", _ => "소생" };

        /// <summary>
        /// Execution order matters: overrides must be loaded into the map before it is enabled, so
        /// the first frame already reads the player's bindings.
        /// </summary>
        private void Awake()
        {
            // A second router destroys its whole GameObject and leaves the static instance and its
            // map untouched.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            BuildActions();
            LoadOverrides();
            gameplay.Enable();
        }

        /// <summary>
        /// Builds the map once per instance. Move has two 2DVector composites, WASD and arrows,
        /// which carry no group. Its stick and d-pad bindings are tagged "Gamepad".
        /// FindPrimaryBinding skips composites and ungrouped bindings entirely.
        /// </summary>
        private void BuildActions()
        {
            gameplay = new InputActionMap("Gameplay");
            move = gameplay.AddAction("Move", InputActionType.Value, expectedControlType: "Vector2");
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            move.AddBinding("<Gamepad>/leftStick", groups: "Gamepad");
            move.AddBinding("<Gamepad>/dpad", groups: "Gamepad");

            // Aim has only a right-stick binding, so ReadAim gives zero on keyboard/mouse.
            aim = gameplay.AddAction("Aim", InputActionType.Value, expectedControlType: "Vector2");
            aim.AddBinding("<Gamepad>/rightStick", groups: "Gamepad");
            // The binding order set here fixes the primary indices. For Attack, index 0 is space
            // and index 1 is the left mouse button (both KeyboardMouse), and index 2 is
            // buttonSouth. For Skill, with no mouse path, index 0 is e and index 1 is buttonWest.
            attack = AddButton("Attack", "<Keyboard>/space", "<Mouse>/leftButton", "<Gamepad>/buttonSouth");
            dash = AddButton("Dash", "<Keyboard>/leftShift", "<Mouse>/rightButton", "<Gamepad>/buttonEast");
            skill = AddButton("Skill", "<Keyboard>/e", null, "<Gamepad>/buttonWest");
            revive = AddButton("Revive", "<Keyboard>/f", null, "<Gamepad>/buttonNorth");
            focus = AddButton("Focus", "<Keyboard>/q", null, "<Gamepad>/dpad/up");
            rally = AddButton("Rally", "<Keyboard>/r", null, "<Gamepad>/dpad/down");
            danger = AddButton("Danger", "<Keyboard>/g", null, "<Gamepad>/dpad/left");
            pause = AddButton("Pause", "<Keyboard>/escape", null, "<Gamepad>/start");
        }

        /// <summary>
        /// Adds a button action with the keyboard binding first, then an optional mouse binding,
        /// then the gamepad binding. The keyboard binding therefore always comes before any mouse
        /// binding in the KeyboardMouse group and is the one FindPrimaryBinding picks.
        /// </summary>
        private InputAction AddButton(string actionName, string keyboardPath, string mousePath, string gamepadPath)
        {
            var action = gameplay.AddAction(actionName, InputActionType.Button);
            action.AddBinding(keyboardPath, groups: "KeyboardMouse");
            if (!string.IsNullOrEmpty(mousePath)) action.AddBinding(mousePath, groups: "KeyboardMouse");
            action.AddBinding(gamepadPath, groups: "Gamepad");
            return action;
        }

        /// <summary>
        /// Uses Unity's overloaded != so a destroyed router counts as missing and triggers a fresh
        /// scene lookup. When there is still none, each helper below falls back to zero, false,
        /// "UNBOUND" or "?".
        /// </summary>
        private static AscentInputRouter Current => instance != null ? instance : instance = FindFirstObjectByType<AscentInputRouter>();
        public static Vector2 ReadMove() => Current == null ? Vector2.zero : Current.move.ReadValue<Vector2>();
        /// <summary>
        /// Toggles only the pause action, leaving the rest of the map enabled. It throws unless the
        /// pause/quit validation scope is active and a router exists.
        /// </summary>
        public static void DevelopmentSetPauseActionEnabled(bool enabled)
        {
            if (!DevelopmentStorageScope.PauseQuitValidation || Current == null)
                throw new InvalidOperationException("Explicit pause/quit probe required");
            if (enabled) Current.pause.Enable(); else Current.pause.Disable();
        }
        /// <summary>
        /// Restricts the whole map to the two given devices and drops every override. Nothing here
        /// restores either change afterwards.
        /// </summary>
        public static void DevelopmentUseCombatDevices(Keyboard keyboard, Gamepad gamepad)
        {
            if (!DevelopmentStorageScope.MainCombatValidation || Current == null)
                throw new InvalidOperationException("Explicit main combat probe required");
            Current.gameplay.devices = new InputDevice[] { keyboard, gamepad };
            Current.gameplay.RemoveAllBindingOverrides();
        }
        /// <summary>
        /// Logs the move value read before the whole map is disabled next to ReadMove after it. The
        /// map stays disabled when this returns.
        /// </summary>
        public static void DevelopmentIsolateFocusedSmokeHardware()
        {
            var current = Current;
            if (current == null)
                throw new InvalidOperationException("Focused smoke requires the gameplay input router.");
            var raw = current.move.ReadValue<Vector2>();
            current.gameplay.Disable();
            Debug.Log($"[FocusedHardwareIsolation] rawMove={raw} gamepad={Gamepad.current?.displayName ?? "none"} disabled={!current.gameplay.enabled} move={ReadMove()}");
        }
        public static Vector2 ReadAim() => Current == null ? Vector2.zero : Current.aim.ReadValue<Vector2>();
        /// <summary>
        /// The edge-triggered reads are true only on the frame of the press. ReviveHeld instead
        /// uses IsPressed, so it stays true for as long as the revive binding is held.
        /// </summary>
        public static bool AttackPressed() => Current?.attack.WasPressedThisFrame() ?? false;
        public static bool DashPressed() => Current?.dash.WasPressedThisFrame() ?? false;
        public static bool SkillPressed() => Current?.skill.WasPressedThisFrame() ?? false;
        public static bool ReviveHeld() => Current?.revive.IsPressed() ?? false;
        public static bool FocusPressed() => Current?.focus.WasPressedThisFrame() ?? false;
        public static bool RallyPressed() => Current?.rally.WasPressedThisFrame() ?? false;
        public static bool DangerPressed() => Current?.danger.WasPressedThisFrame() ?? false;
        public static bool PausePressed() => Current?.pause.WasPressedThisFrame() ?? false;

        /// <summary>
        /// Maps a rebindable target to its action. Any value other than attack, dash or skill
        /// resolves to revive, so an unexpected enum value rebinds or labels revive.
        /// </summary>
        private InputAction ActionFor(RebindableAction target) => target switch
        {
            RebindableAction.Attack => attack, RebindableAction.Dash => dash, RebindableAction.Skill => skill, _ => revive
        };
        /// <summary>
        /// Label for the options screen. It is built from the Input System display string of the
        /// primary binding in the requested group, and the keyboard side then passes through the
        /// non-English single-key rewrite.
        /// </summary>
        public static string BindingLabel(RebindableAction target, bool gamepad)
        {
            var router = Current;
            if (router == null) return "UNBOUND";
            var action = router.ActionFor(target);
            var index = router.FindPrimaryBinding(action, gamepad ? "Gamepad" : "KeyboardMouse");
            if (index < 0) return "UNBOUND";
            var path = action.bindings[index].effectivePath;
            var display = BindingDisplayLabel(action.GetBindingDisplayString(index, InputBinding.DisplayStringOptions.DontUseShortDisplayNames), path);
            return gamepad ? display : RescueKeyboardPromptLabel(display, path, GameLocalization.Current);
        }

        /// <summary>
        /// Same lookup as BindingLabel but without RescueKeyboardPromptLabel, so it always shows
        /// the Input System display text.
        /// </summary>
        public static string DevelopmentLegacyBindingLabel(RebindableAction target, bool gamepad)
        {
            var router = Current;
            if (router == null) return "UNBOUND";
            var action = router.ActionFor(target);
            var index = router.FindPrimaryBinding(action, gamepad ? "Gamepad" : "KeyboardMouse");
            return index < 0
                ? "UNBOUND"
                : BindingDisplayLabel(action.GetBindingDisplayString(index, InputBinding.DisplayStringOptions.DontUseShortDisplayNames), action.bindings[index].effectivePath);
        }

        /// <summary>
        /// An empty path yields the "unassigned" text. An empty display string falls back to the
        /// path's human-readable name without the device part. The result is upper-cased, so for
        /// example "Left Shift" becomes "LEFT SHIFT".
        /// </summary>
        public static string BindingDisplayLabel(string display, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "미지정";
            if (string.IsNullOrWhiteSpace(display))
                display = InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
            return string.IsNullOrWhiteSpace(display) ? "미지정" : display.ToUpperInvariant();
        }
        /// <summary>
        /// Uses only the text part of PromptGlyph and discards the image key.
        /// </summary>
        public static string PromptLabel(RebindableAction target, InputPromptScheme scheme)
            => PromptGlyph(target, scheme).FallbackLabel;

        /// <summary>
        /// Only keyboard/mouse prompts with a live router get the single-key rewrite. Gamepad
        /// schemes return PromptGlyph's button name unchanged.
        /// </summary>
        public static string CombatInstructionPromptLabel(RebindableAction target, InputPromptScheme scheme)
        {
            var label = PromptLabel(target, scheme);
            var router = Current;
            if (scheme != InputPromptScheme.KeyboardMouse || router == null) return label;
            var action = router.ActionFor(target);
            var index = router.FindPrimaryBinding(action, "KeyboardMouse");
            return index < 0
                ? label
                : RescueKeyboardPromptLabel(label, action.bindings[index].effectivePath, GameLocalization.Current);
        }

        /// <summary>
        /// An alias that currently returns exactly the revive prompt label.
        /// </summary>
        public static string RescueDirectionPromptLabel(InputPromptScheme scheme) => RescuePromptLabel(scheme);

        /// <summary>
        /// Same as CombatInstructionPromptLabel for revive, but it reads router.revive directly
        /// instead of going through ActionFor.
        /// </summary>
        public static string RescuePromptLabel(InputPromptScheme scheme)
        {
            var label = PromptLabel(RebindableAction.Revive, scheme);
            var router = Current;
            if (scheme != InputPromptScheme.KeyboardMouse || router == null) return label;
            var index = router.FindPrimaryBinding(router.revive, "KeyboardMouse");
            return index < 0
                ? label
                : RescueKeyboardPromptLabel(label, router.revive.bindings[index].effectivePath, GameLocalization.Current);
        }

        /// <summary>
        /// For any language other than English, a keyboard path naming a single ASCII letter or
        /// digit is shown as that character upper-cased. For example, "&lt;Keyboard&gt;/f" gives
        /// "F", while "&lt;Keyboard&gt;/leftShift" or a mouse path keeps the given display text.
        /// English always keeps the display text.
        /// </summary>
        public static string RescueKeyboardPromptLabel(string display, string path, GameLanguage language)
        {
            if (language != GameLanguage.English && path != null &&
                path.StartsWith("<Keyboard>/", StringComparison.Ordinal))
            {
                var key = path.Substring("<Keyboard>/".Length);
                // The length check rejects multi-character key names such as "space" before the
                // ASCII range tests run.
                if (key.Length == 1 &&
                    (key[0] >= 'a' && key[0] <= 'z' || key[0] >= 'A' && key[0] <= 'Z' ||
                     key[0] >= '0' && key[0] <= '9'))
                    return key.ToUpperInvariant();
            }
            return display;
        }

        /// <summary>
        /// Builds the prompt for one action under one scheme. Any scheme other than KeyboardMouse
        /// is treated as gamepad. A missing router or binding gives the "?" text with an empty
        /// image key.
        /// </summary>
        public static InputPromptGlyph PromptGlyph(RebindableAction target, InputPromptScheme scheme)
        {
            var actionId = SteamActionId(target);
            var gamepad = scheme != InputPromptScheme.KeyboardMouse;
            var router = Current;
            if (router == null) return new InputPromptGlyph(actionId, "?", string.Empty);
            var action = router.ActionFor(target);
            var index = router.FindPrimaryBinding(action, gamepad ? "Gamepad" : "KeyboardMouse");
            if (index < 0) return new InputPromptGlyph(actionId, "?", string.Empty);
            var path = action.bindings[index].effectivePath ?? string.Empty;
            // The keyboard text is the raw display string upper-cased. Gamepad text comes from
            // GamepadFallbackLabel, which maps known button paths to scheme-specific names before
            // falling back to the display string.
            var fallback = gamepad
                ? GamepadFallbackLabel(path, scheme, action.GetBindingDisplayString(index))
                : action.GetBindingDisplayString(index).ToUpperInvariant();
            var imageKey = string.Empty;
            // An image key is requested only for gamepad schemes and only when the current
            // platform service implements the glyph interface; otherwise it stays empty.
            if (gamepad && PlatformServices.Current is IPlatformInputGlyphService platform)
                platform.TryGetDigitalActionGlyph(actionId, out imageKey);
            return new InputPromptGlyph(actionId, fallback, imageKey);
        }

        /// <summary>
        /// Fixed action ids passed to the platform glyph lookup. Any value other than attack, dash
        /// or skill falls to "Revive", as in ActionFor.
        /// </summary>
        private static string SteamActionId(RebindableAction target) => target switch
        {
            RebindableAction.Attack => "Attack",
            RebindableAction.Dash => "Dash",
            RebindableAction.Skill => "Skill",
            _ => "Revive"
        };

        /// <summary>
        /// Both single-gamepad wrappers adapt a two-device check to the three-device form and
        /// ignore the always-null spare gamepad.
        /// </summary>
        public static System.Collections.IEnumerator DevelopmentWithRoutedReviveDevices(
            Func<Keyboard, Gamepad, System.Collections.IEnumerator> check)
            => DevelopmentWithRoutedDevices((keyboard, gamepad, spare) => check(keyboard, gamepad), false);

        public static System.Collections.IEnumerator DevelopmentWithTwoRoutedGamepads(
            Func<Keyboard, Gamepad, Gamepad, System.Collections.IEnumerator> check)
            => DevelopmentWithRoutedDevices(check, true);

        public static System.Collections.IEnumerator DevelopmentWithRoutedPlayerSweepDevices(
            Func<Keyboard, Gamepad, System.Collections.IEnumerator> check)
            => DevelopmentWithRoutedDevices((keyboard, gamepad, spare) => check(keyboard, gamepad), false);

        /// <summary>
        /// Coroutine that runs the check against freshly added virtual devices with the revive
        /// binding temporarily overridden. The finally block restores the overrides, the device
        /// list, the current devices and the gamepad helper component, even when the check fails or
        /// the outer iterator is disposed.
        /// </summary>
        private static System.Collections.IEnumerator DevelopmentWithRoutedDevices(
            Func<Keyboard, Gamepad, Gamepad, System.Collections.IEnumerator> check, bool twoGamepads)
        {
            var router = Current;
            // With manual play review active, one of two command-line flags also enables the
            // single-gamepad form. The two-gamepad form needs the run-loop validation scope.
            var manualRescueHardware = DevelopmentStorageScope.ManualPlayReview && !twoGamepads &&
                                       (Array.IndexOf(Environment.GetCommandLineArgs(),
                                           "-ascentRescueTimedSmoke") >= 0 ||
                                        Array.IndexOf(Environment.GetCommandLineArgs(),
                                            "-ascentBossSweepPlayerFloorSmoke") >= 0);
            // The coroutine ends without running the check when no scope applies, when there is no
            // router, or when a rebind is active.
            if ((!DevelopmentStorageScope.RunLoopValidation && !manualRescueHardware) || router == null || router.rebindAction != null) yield break;
            // Everything captured here is exactly what the finally block puts back.
            var beforeJson = router.gameplay.SaveBindingOverridesAsJson();
            var beforeDevices = router.gameplay.devices;
            var beforeKeyboard = Keyboard.current;
            var beforeGamepad = Gamepad.current;
            // The gamepad helper component is disabled while the check runs, and its previous
            // enabled state is restored afterwards.
            var pad = UnityEngine.Object.FindFirstObjectByType<PcGamepadSupport>();
            var restorePad = pad != null && pad.enabled;
            Keyboard keyboard = null;
            Gamepad gamepad = null;
            Gamepad spare = null;
            System.Collections.IEnumerator checkCoroutine = null;
            // The map's device list is an array assignment, so it must be rebuilt whenever the set
            // of routed devices changes.
            void SetDevices()
                => router.gameplay.devices = spare == null
                    ? new InputDevice[] { keyboard, gamepad }
                    : new InputDevice[] { keyboard, gamepad, spare };
            // If a routed gamepad is removed and added back during the check, the map's device
            // list is reassigned so the map keeps reading that gamepad.
            Action<InputDevice, InputDeviceChange> keepRoutedDevices = (changedDevice, change) =>
            {
                if ((changedDevice == gamepad || changedDevice == spare) &&
                    change == InputDeviceChange.Added)
                    SetDevices();
            };
            try
            {
                // Setup order: disable the helper, add the devices, route the map to them,
                // subscribe to device changes, then swap the revive bindings.
                if (pad != null) pad.enabled = false;
                keyboard = InputSystem.AddDevice<Keyboard>("Revive Probe Keyboard");
                gamepad = InputSystem.AddDevice<Gamepad>("Revive Probe Gamepad");
                if (twoGamepads) spare = InputSystem.AddDevice<Gamepad>("Spare Probe Gamepad");
                SetDevices();
                InputSystem.onDeviceChange += keepRoutedDevices;
                // All overrides are cleared first, so the check sees default bindings apart from
                // revive on P and the right shoulder.
                router.gameplay.RemoveAllBindingOverrides();
                router.revive.ApplyBindingOverride(router.FindPrimaryBinding(router.revive, "KeyboardMouse"), "<Keyboard>/p");
                router.revive.ApplyBindingOverride(router.FindPrimaryBinding(router.revive, "Gamepad"), "<Gamepad>/rightShoulder");
                // Each value the check yields is forwarded unchanged, so a caller running this as
                // a Unity coroutine gets the check's waits.
                checkCoroutine = check(keyboard, gamepad, spare);
                while (checkCoroutine.MoveNext()) yield return checkCoroutine.Current;
            }
            finally
            {
                (checkCoroutine as IDisposable)?.Dispose();
                // The handler is unsubscribed before the devices are removed, so their removal
                // does not rebuild the list that the next lines replace.
                InputSystem.onDeviceChange -= keepRoutedDevices;
                // Clearing before loading with removeExisting true leaves exactly the captured
                // overrides, including for bindings the check touched.
                router.gameplay.RemoveAllBindingOverrides();
                router.gameplay.LoadBindingOverridesFromJson(beforeJson, true);
                router.gameplay.devices = beforeDevices;
                // The gamepads are removed only if they are still registered, since the check may
                // have removed them itself.
                if (keyboard != null) InputSystem.RemoveDevice(keyboard);
                if (gamepad != null && gamepad.added) InputSystem.RemoveDevice(gamepad);
                if (spare != null && spare.added) InputSystem.RemoveDevice(spare);
                // The keyboard and gamepad that were current before are made current again,
                // because adding devices can change which devices are current.
                beforeKeyboard?.MakeCurrent();
                beforeGamepad?.MakeCurrent();
                if (pad != null) pad.enabled = restorePad;
            }
        }
        /// <summary>
        /// Synchronous variant. It applies the given revive paths to both primary bindings, runs
        /// the check, and restores the snapshot in finally. It returns false without running the
        /// check while a rebind is active.
        /// </summary>
        public static bool DevelopmentWithReviveBindings(string keyboardPath, string gamepadPath, Func<bool> check)
        {
            var router = Current;
            if (router == null || router.rebindAction != null) return false;
            var snapshot = router.gameplay.SaveBindingOverridesAsJson();
            try
            {
                router.revive.ApplyBindingOverride(router.FindPrimaryBinding(router.revive, "KeyboardMouse"), keyboardPath);
                router.revive.ApplyBindingOverride(router.FindPrimaryBinding(router.revive, "Gamepad"), gamepadPath);
                return check();
            }
            finally
            {
                router.gameplay.RemoveAllBindingOverrides();
                router.gameplay.LoadBindingOverridesFromJson(snapshot, true);
            }
        }
        /// <summary>
        /// Applies one of three preset layouts to attack, dash and skill while the check runs.
        /// Profiles outside 0 to 2, a missing router, an active rebind or an inactive review scope
        /// return false untouched.
        /// </summary>
        public static bool DevelopmentWithCombatGuideBindings(int profile, Func<bool> check)
        {
            var router = Current;
            if (!DevelopmentStorageScope.ManualPlayReview ||
                router == null || router.rebindAction != null || profile < 0 || profile > 2) return false;
            var snapshot = router.gameplay.SaveBindingOverridesAsJson();
            InputAction[] actions = { router.attack, router.dash, router.skill };
            // Arrays are indexed in the same order as actions. For example, profile 1 sets attack
            // to <Keyboard>/j and <Gamepad>/leftShoulder, and skill to l and leftTrigger. Profile
            // 2 uses digit keys with the face buttons, and profile 0 uses the defaults.
            string[] keyboard = profile == 0 ? new[] { "space", "leftShift", "e" }
                : profile == 1
                    ? new[] { "j", "k", "l" }
                    : new[] { "1", "2", "3" };
            string[] gamepad = profile == 1
                ? new[] { "leftShoulder", "rightShoulder", "leftTrigger" }
                : new[] { "buttonSouth", "buttonEast", "buttonWest" };
            try
            {
                for (int i = 0; i < actions.Length; i++)
                {
                    actions[i].ApplyBindingOverride(
                        router.FindPrimaryBinding(actions[i], "KeyboardMouse"),
                        "<Keyboard>/" + keyboard[i]);
                    actions[i].ApplyBindingOverride(
                        router.FindPrimaryBinding(actions[i], "Gamepad"),
                        "<Gamepad>/" + gamepad[i]);
                }
                return check();
            }
            finally
            {
                router.gameplay.RemoveAllBindingOverrides();
                router.gameplay.LoadBindingOverridesFromJson(snapshot, true);
            }
        }

        /// <summary>
        /// Matches the end of the path case-insensitively. For example,
        /// "&lt;Gamepad&gt;/rightShoulder" gives "R1" when either scheme flag is set and "RB"
        /// otherwise. Face buttons get shape symbols only under the first flag and letters
        /// otherwise. Any other path falls back to the display string upper-cased.
        /// </summary>
        private static string GamepadFallbackLabel(string path, InputPromptScheme scheme, string display)
        {
            bool playstation = scheme == InputPromptScheme.PlayStation,
                steamDeck = scheme == InputPromptScheme.SteamDeck;
            if (path.EndsWith("/buttonSouth", StringComparison.OrdinalIgnoreCase)) return playstation ? "×" : "A";
            if (path.EndsWith("/buttonEast", StringComparison.OrdinalIgnoreCase)) return playstation ? "○" : "B";
            if (path.EndsWith("/buttonWest", StringComparison.OrdinalIgnoreCase)) return playstation ? "□" : "X";
            if (path.EndsWith("/buttonNorth", StringComparison.OrdinalIgnoreCase)) return playstation ? "△" : "Y";
            if (path.EndsWith("/leftShoulder", StringComparison.OrdinalIgnoreCase)) return playstation || steamDeck ? "L1" : "LB";
            if (path.EndsWith("/rightShoulder", StringComparison.OrdinalIgnoreCase)) return playstation || steamDeck ? "R1" : "RB";
            if (path.EndsWith("/leftTrigger", StringComparison.OrdinalIgnoreCase)) return playstation || steamDeck ? "L2" : "LT";
            if (path.EndsWith("/rightTrigger", StringComparison.OrdinalIgnoreCase)) return playstation || steamDeck ? "R2" : "RT";
            return display.ToUpperInvariant();
        }

        /// <summary>
        /// The public entry point picks the mobile polling path from the running platform. The
        /// probes call the private overload to force it.
        /// </summary>
        public static void BeginRebind(RebindableAction target, bool gamepad, Action<string> completed)
            => BeginRebind(target, gamepad, completed, Application.isMobilePlatform);

        /// <summary>
        /// Begins a rebind of one action's primary binding in the chosen group and records
        /// everything needed to restore it. The callback fires only from FinishRebind.
        /// </summary>
        private static void BeginRebind(RebindableAction target, bool gamepad, Action<string> completed, bool mobile)
        {
            var router = Current;
            // A second request while a rebind is running is ignored, and no callback is ever made
            // for it.
            if (router == null || router.rebindAction != null) return;
            var action = router.ActionFor(target);
            var index = router.FindPrimaryBinding(action, gamepad ? "Gamepad" : "KeyboardMouse");
            if (index < 0) return;
            router.rebindAction = action;
            router.rebindCompleted = completed;
            router.rebindTarget = target;
            router.rebindBindingIndex = index;
            // The current override is remembered, or null when there is none, so that cancel,
            // timeout and rejection can all put the binding back exactly as it was.
            router.rebindPreviousOverride = action.bindings[index].overridePath;
            router.rebindCancelMessage = "입력 변경 취소 · 기존 조작 복구";
            router.rebindDeadline = Time.unscaledTime + RebindTimeoutSeconds;
            // The action is disabled for the whole rebind, since the Input System's interactive
            // rebinding works on a disabled action. FinishRebind re-enables it.
            action.Disable();
            // On mobile no operation is started. Update scans devices every frame until the
            // deadline, and rebindOperation stays null.
            if (mobile)
            {
                router.mobileRebindGamepad = gamepad;
                router.mobileRebindStartFrame = Time.frameCount;
                return;
            }
            // After a matching control, the operation waits another 0.12 seconds for a better
            // candidate before completing.
            var operation = action.PerformInteractiveRebinding(index)
                .OnMatchWaitForAnother(0.12f);
            // Candidates are limited to the chosen device family. The reserved menu button for
            // that family cancels the rebind instead of being captured.
            operation = gamepad
                ? operation
                    .WithControlsHavingToMatchPath("<Gamepad>")
                    .WithCancelingThrough("<Gamepad>/start")
                : operation
                    .WithControlsHavingToMatchPath("<Keyboard>")
                    .WithCancelingThrough("<Keyboard>/escape");
            // Both callbacks are instance methods, so the result always lands in this router's
            // state.
            router.rebindOperation = operation
                .OnCancel(router.FinishCanceledRebind)
                .OnComplete(router.FinishCompletedRebind);
            operation.Start();
        }

        /// <summary>
        /// While a rebind is active, Update first enforces the deadline. On the mobile path it then
        /// feeds the first device that accepts a press to TryMobileRebindDevice.
        /// </summary>
        private void Update()
        {
            if (rebindAction == null) return;
            if (Time.unscaledTime >= rebindDeadline)
            {
                RebindTimeouts++;
                rebindCancelMessage = "시간 초과 · 기존 조작 복구";
                // The desktop Cancel invokes the OnCancel callback, FinishCanceledRebind. The
                // mobile path calls it directly. Both keep the timeout message set just above
                // rather than the cancel text.
                if (rebindOperation != null) rebindOperation.Cancel(); else FinishCanceledRebind(null);
                return;
            }
            // The start frame is skipped, so the press that opened the rebind, which still reads
            // as pressed that frame, is not taken as the new binding.
            if (rebindOperation != null || Time.frameCount <= mobileRebindStartFrame) return;
            foreach (var device in InputSystem.devices)
                if (TryMobileRebindDevice(device)) return;
        }

        /// <summary>
        /// Checks one device for a newly pressed button and ends the rebind with it. It returns
        /// true once the rebind has ended, either by cancel or by a candidate, so callers stop
        /// scanning.
        /// </summary>
        private bool TryMobileRebindDevice(InputDevice device)
        {
            // Touchscreens, mice and the other family's devices are never considered. In keyboard
            // mode, only keyboards count.
            if (!device.enabled || (mobileRebindGamepad ? device is not Gamepad : device is not Keyboard)) return false;
            foreach (var control in device.allControls)
            {
                // Keyboard mode accepts only KeyControl, which skips the keyboard's aggregate
                // any-key button. Gamepad mode takes any button control, including d-pad
                // directions and triggers.
                if (!mobileRebindGamepad && control is not KeyControl) continue;
                if (control is not ButtonControl button || !button.wasPressedThisFrame) continue;
                // Escape or Start cancels, mirroring WithCancelingThrough on desktop. CancelRebind
                // then resets the message to the cancel text.
                if (device is Keyboard keyboard && button == keyboard.escapeKey ||
                    device is Gamepad pad && button == pad.startButton)
                {
                    CancelRebind();
                    return true;
                }
                // Strips the device's own path and prefixes the layout name. For example, control
                // path "/Keyboard/p" on device "/Keyboard" gives "p" and then "<Keyboard>/p". A
                // second pad's "/Gamepad1/leftShoulder" gives "<Gamepad>/leftShoulder".
                var path = button.path.Substring(device.path.Length + 1);
                FinishCandidateRebind(null,
                    "<" + (mobileRebindGamepad ? "Gamepad" : "Keyboard") + ">/" + path, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Safe to call when no rebind is running. It routes through the operation's OnCancel on
        /// desktop, or straight to FinishCanceledRebind on mobile, so both paths restore the
        /// binding the same way.
        /// </summary>
        public static void CancelRebind()
        {
            var router = Current;
            if (router?.rebindAction == null) return;
            router.rebindCancelMessage = "입력 변경 취소 · 기존 조작 복구";
            if (router.rebindOperation != null)
                router.rebindOperation.Cancel();
            else
                router.FinishCanceledRebind(null);
        }

        /// <summary>
        /// Puts the previous override back before FinishRebind clears rebindBindingIndex and
        /// rebindPreviousOverride, which the restore depends on.
        /// </summary>
        private void FinishCanceledRebind(InputActionRebindingExtensions.RebindingOperation operation)
        {
            RestorePreviousBinding();
            FinishRebind(operation, rebindCancelMessage, false);
        }

        /// <summary>
        /// Desktop completion callback. It turns the captured binding into a candidate path for the
        /// shared validation step.
        /// </summary>
        private void FinishCompletedRebind(InputActionRebindingExtensions.RebindingOperation operation)
        {
            // The binding's current effective path is validated, since the operation has already
            // written its override with a layout prefix such as "<Gamepad>". For an untouched
            // binding that is its own path, which conflicts with no other action.
            var candidatePath = rebindBindingIndex < 0
                                    ? operation.selectedControl?.path ?? string.Empty
                                    : rebindAction.bindings[rebindBindingIndex].effectivePath;
            // applyOverride is false because the operation has already written the override. A
            // rejection only has to roll it back.
            FinishCandidateRebind(operation, candidatePath, false);
        }

        /// <summary>
        /// Shared end of every non-cancel rebind. It either rejects the candidate and restores the
        /// old binding, or accepts it, applying it on the mobile path, and saves.
        /// </summary>
        private void FinishCandidateRebind(
            InputActionRebindingExtensions.RebindingOperation operation,
            string candidatePath,
            bool applyOverride)
        {
            // For example, choosing Escape counts as reserved. Choosing dash's current key for
            // attack counts as a conflict, and the message starts with dash's label.
            if (!ValidateCandidate(rebindTarget, candidatePath, out var reason, out var reserved))
            {
                if (reserved) RebindReservedRejected++; else RebindConflictsRejected++;
                RestorePreviousBinding();
                FinishRebind(operation, reason + " · 기존 조작 복구", false);
                return;
            }
            // Only the mobile path applies the override here, because on desktop the operation
            // already did it.
            if (applyOverride)
                rebindAction.ApplyBindingOverride(rebindBindingIndex, candidatePath);
            RebindCompletions++;
            FinishRebind(operation, "조작 키 저장 완료", true);
        }

        /// <summary>
        /// Nothing to restore when idle. An empty stored override means the binding originally had
        /// none, so the override is removed rather than set to an empty path.
        /// </summary>
        private void RestorePreviousBinding()
        {
            if (rebindAction == null || rebindBindingIndex < 0) return;
            if (string.IsNullOrEmpty(rebindPreviousOverride))
                rebindAction.RemoveBindingOverride(rebindBindingIndex);
            else
                rebindAction.ApplyBindingOverride(rebindBindingIndex, rebindPreviousOverride);
        }

        /// <summary>
        /// Clears all rebind state before re-enabling, saving and calling back. A callback can
        /// therefore start the next rebind immediately, and IsRebinding already reads false inside
        /// it.
        /// </summary>
        private void FinishRebind(
            InputActionRebindingExtensions.RebindingOperation operation,
            string message,
            bool save)
        {
            var action = rebindAction;
            var completed = rebindCompleted;
            rebindOperation = null;
            rebindAction = null;
            rebindCompleted = null;
            rebindBindingIndex = -1;
            rebindPreviousOverride = null;
            rebindDeadline = 0f;
            // Marks this frame for RebindEndedThisFrame.
            rebindCompletedFrame = Time.frameCount;
            // Re-enables only the action that BeginRebind disabled, then disposes the desktop
            // operation.
            action?.Enable();
            operation?.Dispose();
            PcGamepadSupport.SuppressCombatForCurrentFrame();
            // A failed save keeps the new binding in memory but replaces the success message with
            // the save-failure text.
            if (save && !SaveOverrides()) message = "조작 적용 · 저장 실패";
            // The callback is null after OnDestroy cleared it.
            if (completed == null) return;
            completed(message);
        }

        /// <summary>
        /// Normalises layout-style and control-style paths to one form. For example,
        /// "&lt;Keyboard&gt;/Escape" and "/Keyboard/escape" both become "keyboard/escape", so
        /// either can be compared against reserved names and other bindings.
        /// </summary>
        private static string CanonicalPath(string path)
            => string.IsNullOrWhiteSpace(path)
                ? string.Empty
                : path.Replace("<", string.Empty).Replace(">", string.Empty)
                      .TrimStart('/').ToLowerInvariant();

        /// <summary>
        /// The checks run in order: reserved menu buttons first, then an empty path, then a clash
        /// with another rebindable action's primary binding in the same device family. The reserved
        /// flag is true only for the first failure.
        /// </summary>
        private bool ValidateCandidate(RebindableAction target, string candidatePath, out string reason, out bool reserved)
        {
            var candidate = CanonicalPath(candidatePath);
            reserved = candidate == "keyboard/escape" || candidate == "gamepad/start";
            if (reserved)
            {
                reason = "메뉴 버튼은 변경 불가";
                return false;
            }
            if (string.IsNullOrEmpty(candidate))
            {
                reason = "입력 인식 실패 · 다시 시도";
                return false;
            }
            // Only the primary bindings of the other rebindable actions are compared. The target's
            // own binding is skipped, so re-choosing the current key passes.
            foreach (RebindableAction other in Enum.GetValues(typeof(RebindableAction)))
            {
                if (other == target) continue;
                var action = ActionFor(other);
                // The family comes from the candidate's prefix. Anything not starting with
                // "gamepad/" is compared against the KeyboardMouse primaries.
                var wantsGamepad = candidate.StartsWith("gamepad/", StringComparison.Ordinal);
                var index = FindPrimaryBinding(action, wantsGamepad ? "Gamepad" : "KeyboardMouse");
                if (index < 0 || CanonicalPath(action.bindings[index].effectivePath) != candidate) continue;
                reason = ActionLabel(other) + "에 사용 중 · 다른 버튼 선택";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Runs the validator on four candidates for attack without applying any of them, and
        /// checks the result messages, the timeout constant and that the overrides are unchanged.
        /// It assumes the P key is not a primary binding of another action.
        /// </summary>
        public static bool DevelopmentProbeRebindSafety()
        {
            var router = Current;
            if (router == null || router.rebindAction != null) return false;
            var snapshot = router.gameplay.SaveBindingOverridesAsJson();
            var attackIndex = router.FindPrimaryBinding(router.attack, "KeyboardMouse");
            var dashIndex = router.FindPrimaryBinding(router.dash, "KeyboardMouse");
            if (attackIndex < 0 || dashIndex < 0) return false;
            var reserved = !router.ValidateCandidate(RebindableAction.Attack, "<Keyboard>/escape", out var reservedReason, out var wasReserved)
                           && wasReserved && reservedReason.Contains("메뉴 버튼", StringComparison.Ordinal);
            var dashPath = router.dash.bindings[dashIndex].effectivePath;
            var conflict = !router.ValidateCandidate(RebindableAction.Attack, dashPath, out var conflictReason, out var conflictReserved)
                           && !conflictReserved && conflictReason.Contains("대시", StringComparison.Ordinal);
            var accepted = router.ValidateCandidate(RebindableAction.Attack, "<Keyboard>/p", out _, out _);
            var gamepadReserved = !router.ValidateCandidate(RebindableAction.Attack, "<Gamepad>/start", out _, out var gamepadReservedCandidate) && gamepadReservedCandidate;
            // The last comparison confirms that ValidateCandidate changes no bindings.
            return reserved && conflict && accepted && gamepadReserved && Mathf.Approximately(RebindTimeoutSeconds, 10f) && snapshot == router.gameplay.SaveBindingOverridesAsJson();
        }

        /// <summary>
        /// Returns null when there is no router.
        /// </summary>
        public static string DevelopmentBindingOverridesSnapshot()
            => Current?.gameplay.SaveBindingOverridesAsJson();

        /// <summary>
        /// Replaces all overrides with the given JSON. A null snapshot or a missing router does
        /// nothing.
        /// </summary>
        public static void DevelopmentApplyBindingOverrides(string snapshot)
        {
            var router = Current;
            if (router == null || snapshot == null) return;
            router.gameplay.RemoveAllBindingOverrides();
            router.gameplay.LoadBindingOverridesFromJson(snapshot, true);
        }

        /// <summary>
        /// Drives the mobile rebind path with synthetic keyboard, gamepad and touch devices and
        /// checks each case's outcome and message. It requires the in-memory scope, so
        /// SaveOverrides returns without writing and stored preferences must stay equal.
        /// </summary>
        public static bool DevelopmentProbeMobileRebindFiltering()
        {
            var router = Current;
            if (!DevelopmentStorageScope.InMemoryValidation || router == null || IsRebinding) return false;
            var before = router.gameplay.SaveBindingOverridesAsJson();
            var originalPlayerPrefs = PlayerPrefs.HasKey(OverridesKey);
            var originalPreference = PlayerPrefs.GetString(OverridesKey, string.Empty);
            var originalBackground = InputSystem.settings.backgroundBehavior;
            Keyboard keyboard = null;
            Gamepad pad = null;
            Touchscreen touch = null;
            try
            {
                // Devices keep receiving the queued events even when the application is not
                // focused. The original setting is restored in finally.
                InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                keyboard = InputSystem.AddDevice<Keyboard>();
                pad = InputSystem.AddDevice<Gamepad>();
                touch = InputSystem.AddDevice<Touchscreen>();
                // Custom layout: attack on K and the right shoulder, and dash on left shift. The
                // later cases compare against this JSON to prove that rejections and cancels
                // restore it.
                router.gameplay.RemoveAllBindingOverrides();
                router.attack.ApplyBindingOverride(
                    router.FindPrimaryBinding(router.attack, "KeyboardMouse"), "<Keyboard>/k");
                router.dash.ApplyBindingOverride(
                    router.FindPrimaryBinding(router.dash, "KeyboardMouse"), "<Keyboard>/leftShift");
                router.attack.ApplyBindingOverride(
                    router.FindPrimaryBinding(router.attack, "Gamepad"), "<Gamepad>/rightShoulder");
                var custom = router.gameplay.SaveBindingOverridesAsJson();
                var passed = true;
                var cases = 0;
                var message = string.Empty;
                // Each step adds its result to the running pass flag and case count, and logs it
                // with the latest callback message.
                void Check(bool condition, string step)
                {
                    passed &= condition;
                    cases++;
                    Debug.Log($"[MobileRebindCase] step={step} passed={condition} active={IsRebinding} message={message}");
                }
                // TryMobileRebindDevice is called directly, bypassing Update's start-frame skip,
                // after InputSystem.Update has processed the queued event.
                BeginRebind(RebindableAction.Attack, false, result => message = result, mobile: true);
                InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState
                {
                    touchId = 1, position = new Vector2(8f, 8f), phase = UnityEngine.InputSystem.TouchPhase.Began
                });
                InputSystem.Update();
                Check(!router.TryMobileRebindDevice(touch) && !router.TryMobileRebindDevice(pad) &&
                      IsRebinding && custom == router.gameplay.SaveBindingOverridesAsJson(), "ignore-touch-and-other-profile");
                // Left shift is dash's primary key, so attack's candidate conflicts. The expected
                // message starts with dash's label, and the custom layout comes back.
                InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(Key.LeftShift));
                InputSystem.Update();
                Check(router.TryMobileRebindDevice(keyboard) && !IsRebinding &&
                      message.StartsWith("대시에 사용 중", StringComparison.Ordinal) &&
                      custom == router.gameplay.SaveBindingOverridesAsJson(), "duplicate-key-restores-custom");
                // Each later case starts a new rebind, because the previous case ended the last
                // one.
                BeginRebind(RebindableAction.Attack, false, result => message = result, mobile: true);
                InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(Key.Escape));
                InputSystem.Update();
                Check(router.TryMobileRebindDevice(keyboard) && !IsRebinding &&
                      message.StartsWith("입력 변경 취소", StringComparison.Ordinal) &&
                      custom == router.gameplay.SaveBindingOverridesAsJson(), "escape-cancels");
                // In gamepad mode the keyboard and touch devices are ignored, so the rebind stays
                // active until Start cancels it.
                BeginRebind(RebindableAction.Attack, true, result => message = result, mobile: true);
                Check(!router.TryMobileRebindDevice(keyboard) && !router.TryMobileRebindDevice(touch) && IsRebinding,
                    "pad-ignores-keyboard-and-touch");
                InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Start, true));
                InputSystem.Update();
                Check(router.TryMobileRebindDevice(pad) && !IsRebinding && message.StartsWith("입력 변경 취소", StringComparison.Ordinal) &&
                      custom == router.gameplay.SaveBindingOverridesAsJson(), "start-cancels");
                // P clashes with nothing, so it is applied in memory as attack's keyboard
                // override. The next case sets the gamepad override to the left shoulder.
                BeginRebind(RebindableAction.Attack, false, result => message = result, mobile: true);
                InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(Key.P));
                InputSystem.Update();
                Check(router.TryMobileRebindDevice(keyboard) && !IsRebinding && message == "조작 키 저장 완료" &&
                      router.attack.bindings[router.FindPrimaryBinding(router.attack, "KeyboardMouse")].overridePath == "<Keyboard>/p", "key-applies-in-memory");
                BeginRebind(RebindableAction.Attack, true, result => message = result, mobile: true);
                InputSystem.QueueStateEvent(pad, new UnityEngine.InputSystem.LowLevel.GamepadState().WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.LeftShoulder, true));
                InputSystem.Update();
                Check(router.TryMobileRebindDevice(pad) && !IsRebinding && message == "조작 키 저장 완료" &&
                      router.attack.bindings[router.FindPrimaryBinding(router.attack, "Gamepad")].overridePath == "<Gamepad>/leftShoulder", "pad-applies-in-memory");
                // Confirms that the in-memory scope kept every accepted rebind out of PlayerPrefs.
                Check(originalPlayerPrefs == PlayerPrefs.HasKey(OverridesKey) &&
                      originalPreference == PlayerPrefs.GetString(OverridesKey, string.Empty), "user-preference-unchanged");
                Debug.Log($"[MobileRebindFiltering] passed={passed} cases={cases} syntheticDevices=True actualPlayerPrefsModified=False");
                return passed;
            }
            finally
            {
                // Ends any rebind left open by a failed step before the overrides and devices are
                // restored.
                CancelRebind();
                router.gameplay.RemoveAllBindingOverrides();
                if (!string.IsNullOrWhiteSpace(before))
                    router.gameplay.LoadBindingOverridesFromJson(before, true);
                if (touch != null) InputSystem.RemoveDevice(touch);
                if (pad != null) InputSystem.RemoveDevice(pad);
                if (keyboard != null) InputSystem.RemoveDevice(keyboard);
                InputSystem.settings.backgroundBehavior = originalBackground;
            }
        }

        /// <summary>
        /// Starts a real attack rebind, then moves its deadline into the past so the next Update
        /// times it out. The callback passes true only if the message has the timeout prefix, no
        /// rebind is active and the overrides match the earlier JSON.
        /// </summary>
        public static bool DevelopmentBeginRebindTimeoutProbe(Action<bool> completed)
        {
            var router = Current;
            if (router == null || router.rebindAction != null) return false;
            var before = router.gameplay.SaveBindingOverridesAsJson();
            BeginRebind(RebindableAction.Attack, false, message => completed?.Invoke(
                message.StartsWith("시간 초과", StringComparison.Ordinal) &&
                !IsRebinding && before == router.gameplay.SaveBindingOverridesAsJson()));
            if (router.rebindAction == null) return false;
            // Returns false instead when the rebind did not start, for example because attack has
            // no KeyboardMouse binding.
            router.rebindDeadline = Time.unscaledTime - 0.01f;
            return true;
        }

        /// <summary>
        /// Returns the first non-composite binding whose groups text contains the group name by
        /// ordinal substring, or -1. Every rebind, label and probe uses this to find the one
        /// binding that represents an action for a device family.
        /// </summary>
        private int FindPrimaryBinding(InputAction action, string group)
        {
            for (var i = 0; i < action.bindings.Count; i++)
            {
                var binding = action.bindings[i];
                // Composite parts and ungrouped bindings are skipped, so move's WASD and arrow
                // parts can never be picked.
                if (binding.isComposite || binding.isPartOfComposite || string.IsNullOrEmpty(binding.groups)) continue;
                if (binding.groups.Contains(group, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Drops every override in the map, including those of actions outside the rebindable set,
        /// and deletes the stored key. The recovery flag is cleared only if the delete succeeds,
        /// but the reset counter always increments.
        /// </summary>
        public static void ResetBindings()
        {
            var router = Current;
            if (router == null || router.rebindAction != null) return;
            router.gameplay.RemoveAllBindingOverrides();
            if (SettingsPersistence.Write(OverridesKey, () => PlayerPrefs.DeleteKey(OverridesKey)))
                BindingsRecoveredOnLoad = false;
            AllBindingResets++;
        }

        /// <summary>
        /// Clears only the primary binding of each rebindable action in one device family and
        /// leaves the other family's overrides intact. The save result is ignored.
        /// </summary>
        public static void ResetBindings(bool gamepad)
        {
            var router = Current;
            if (router == null || router.rebindAction != null) return;
            var group = gamepad ? "Gamepad" : "KeyboardMouse";
            foreach (RebindableAction target in Enum.GetValues(typeof(RebindableAction)))
            {
                var action = router.ActionFor(target);
                var index = router.FindPrimaryBinding(action, group);
                if (index >= 0) action.RemoveBindingOverride(index);
            }
            router.SaveOverrides();
            ProfileBindingResets++;
        }

        /// <summary>
        /// Overrides attack in both families, resets only keyboard/mouse, and passes if the gamepad
        /// override survives. It then reloads the earlier JSON and saves again, because
        /// ResetBindings(false) has already saved the intermediate state.
        /// </summary>
        public static bool DevelopmentProbeProfileResetIsolation()
        {
            var router = Current;
            if (router == null || router.rebindAction != null) return false;
            var snapshot = router.gameplay.SaveBindingOverridesAsJson();
            var keyboardIndex = router.FindPrimaryBinding(router.attack, "KeyboardMouse");
            var gamepadIndex = router.FindPrimaryBinding(router.attack, "Gamepad");
            if (keyboardIndex < 0 || gamepadIndex < 0) return false;
            router.attack.ApplyBindingOverride(keyboardIndex, "<Keyboard>/p");
            router.attack.ApplyBindingOverride(gamepadIndex, "<Gamepad>/rightShoulder");
            ResetBindings(false);
            var restored = string.IsNullOrEmpty(router.attack.bindings[keyboardIndex].overridePath) &&
                CanonicalPath(router.attack.bindings[gamepadIndex].overridePath) == "gamepad/rightshoulder";
            router.gameplay.RemoveAllBindingOverrides();
            if (!string.IsNullOrWhiteSpace(snapshot))
                router.gameplay.LoadBindingOverridesFromJson(snapshot, true);
            router.SaveOverrides();
            return restored && snapshot == router.gameplay.SaveBindingOverridesAsJson();
        }

        /// <summary>
        /// Same pattern for the full reset. Both attack overrides must be gone afterwards.
        /// SaveOverrides then writes the earlier JSON back, because ResetBindings deleted the
        /// stored key.
        /// </summary>
        public static bool DevelopmentProbeAllResetRestore()
        {
            var router = Current;
            if (router == null || router.rebindAction != null) return false;
            var snapshot = router.gameplay.SaveBindingOverridesAsJson();
            var keyboardIndex = router.FindPrimaryBinding(router.attack, "KeyboardMouse");
            var gamepadIndex = router.FindPrimaryBinding(router.attack, "Gamepad");
            if (keyboardIndex < 0 || gamepadIndex < 0) return false;
            router.attack.ApplyBindingOverride(keyboardIndex, "<Keyboard>/p");
            router.attack.ApplyBindingOverride(gamepadIndex, "<Gamepad>/rightShoulder");
            ResetBindings();
            var restored = string.IsNullOrEmpty(router.attack.bindings[keyboardIndex].overridePath) &&
                string.IsNullOrEmpty(router.attack.bindings[gamepadIndex].overridePath);
            router.gameplay.RemoveAllBindingOverrides();
            if (!string.IsNullOrWhiteSpace(snapshot))
                router.gameplay.LoadBindingOverridesFromJson(snapshot, true);
            router.SaveOverrides();
            return restored && snapshot == router.gameplay.SaveBindingOverridesAsJson();
        }

        /// <summary>
        /// A restore that returns false or throws leaves the map on default bindings and sets
        /// BindingsRecoveredOnLoad. Nothing is written back here, so the stored value stays as it
        /// was until the next save.
        /// </summary>
        private void LoadOverrides()
        {
            BindingsRecoveredOnLoad = false;
            try
            {
                var json = PlayerPrefs.GetString(OverridesKey, string.Empty);
                BindingsRecoveredOnLoad = !InputBindingRestore.TryRestore(gameplay, json, out _);
            }
            catch (Exception)
            {
                // A throw may leave a partial load behind, so all overrides are cleared to
                // guarantee defaults.
                gameplay.RemoveAllBindingOverrides();
                BindingsRecoveredOnLoad = true;
            }
            if (BindingsRecoveredOnLoad)
                Debug.LogWarning("Input settings could not be restored; default controls applied. Stored settings were not overwritten.");
        }

        /// <summary>
        /// Writes the whole map's override JSON and reports whether it was stored.
        /// </summary>
        private bool SaveOverrides()
        {
            // Under the in-memory validation scope, nothing is written but success is reported, so
            // callers behave as if the save worked.
            if (DevelopmentStorageScope.InMemoryValidation)
                return true;
            var json = gameplay.SaveBindingOverridesAsJson();
            // A successful write clears the recovery flag, because the stored value now matches
            // the live bindings.
            var saved = SettingsPersistence.Write(OverridesKey, () => PlayerPrefs.SetString(OverridesKey, json));
            if (saved) BindingsRecoveredOnLoad = false;
            return saved;
        }

        /// <summary>
        /// Teardown order: cancel any rebind first, so its binding is restored through Current
        /// while instance still points here, then disable and dispose the map, then release the
        /// static slot.
        /// </summary>
        private void OnDestroy()
        {
            if (rebindAction != null)
            {
                // The callback is dropped so the cancel does not report back to a listener that
                // may already be destroyed.
                rebindCompleted = null;
                CancelRebind();
            }
            gameplay?.Disable(); gameplay?.Dispose();
            // Only the owning router clears the static. A destroyed duplicate leaves the live
            // instance alone.
            if (instance == this) instance = null;
        }
    }
}
