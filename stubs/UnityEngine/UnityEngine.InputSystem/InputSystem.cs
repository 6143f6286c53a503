// Stand-in for the Unity Input System package (UnityEngine.InputSystem): the InputSystem entry point (devices, event queue, updates, layouts, settings).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Devices exist only when code adds them. QueueStateEvent stores a state struct; Update
    /// applies the queued states in order, stamps button presses and releases with the update
    /// number (what wasPressedThisFrame compares), makes the device current, and lets enabled
    /// actions and running rebinds see the change. The engine loop runs Update once per frame
    /// before the behaviours' Update (RunFrameUpdate), unless the settings ask for manual updates.
    /// </summary>
    public static class InputSystem
    {
        internal static int s_UpdateStep;
        internal static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> s_Rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();

        private static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        private static readonly List<InputEventData> s_Queue = new List<InputEventData>();
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static readonly Dictionary<string, LayoutEntry> s_Layouts = new Dictionary<string, LayoutEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, string> s_LayoutByType = new Dictionary<Type, string>();
        private static readonly Dictionary<string, InputControlLayout> s_LoadedLayouts = new Dictionary<string, InputControlLayout>(StringComparer.OrdinalIgnoreCase);
        private static int s_NextDeviceId = 1;
        private static InputSettings s_Settings;

        private sealed class LayoutEntry
        {
            public string name;
            public Type type;
            public string baseName;
        }

        static InputSystem()
        {
            RegisterLayout("Axis", typeof(AxisControl), null);
            RegisterLayout("Button", typeof(ButtonControl), "Axis");
            RegisterLayout("Key", typeof(KeyControl), "Button");
            RegisterLayout("AnyKey", typeof(AnyKeyControl), "Button");
            RegisterLayout("Vector2", typeof(Vector2Control), null);
            RegisterLayout("Stick", typeof(StickControl), "Vector2");
            RegisterLayout("Dpad", typeof(DpadControl), "Vector2");
            RegisterLayout("Touch", typeof(TouchControl), null);
            RegisterLayout("Keyboard", typeof(Keyboard), null);
            RegisterLayout("Pointer", typeof(Pointer), null);
            RegisterLayout("Mouse", typeof(Mouse), "Pointer");
            RegisterLayout("Touchscreen", typeof(Touchscreen), "Pointer");
            RegisterLayout("Gamepad", typeof(Gamepad), null);
            RegisterLayout("Joystick", typeof(Joystick), null);
            EngineLoop.BeforeUpdate += RunFrameUpdate;
        }

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static ReadOnlyArray<InputDevice> devices => s_Devices.ToArray();

        public static InputSettings settings
        {
            get => s_Settings ??= ScriptableObject.CreateInstance<InputSettings>();
            set => s_Settings = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>Seconds on the real clock, the time stamp of events queued without one.</summary>
        internal static double currentTime => s_Clock.Elapsed.TotalSeconds;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            EnsureLayoutFor(typeof(TDevice));
            var device = new TDevice();
            device.m_Name = string.IsNullOrEmpty(name) ? null : name;
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (device.m_Added)
                throw new InvalidOperationException($"Device '{device}' has already been added");
            EnsureLayoutFor(device.GetType());
            if (string.IsNullOrEmpty(device.m_Name))
                device.m_Name = UniqueName(LayoutNameOf(device.GetType()));
            else if (!s_Devices.TrueForAll(other => !string.Equals(other.m_Name, device.m_Name, StringComparison.OrdinalIgnoreCase)))
                device.m_Name = UniqueName(device.m_Name);
            if (device.m_DeviceId == 0)
                device.m_DeviceId = s_NextDeviceId++;
            if (string.IsNullOrEmpty(device.m_DisplayName))
                device.m_DisplayName = !string.IsNullOrEmpty(device.m_Description.product) ? device.m_Description.product : StandardLayoutOf(device.GetType());
            device.m_Added = true;
            s_Devices.Add(device);
            device.OnAdded();
            device.MakeCurrent();
            RefreshActions();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        /// <summary>Removing clears the device's state, so a device added again starts at rest.</summary>
        public static void RemoveDevice(InputDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!device.m_Added)
                return;
            s_Devices.Remove(device);
            s_Queue.RemoveAll(queued => queued.device == device);
            device.m_Added = false;
            device.ResetState();
            device.OnRemoved();
            RefreshActions();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        public static void EnableDevice(InputDevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (device.m_Enabled)
                return;
            device.m_Enabled = true;
            RefreshActions();
            onDeviceChange?.Invoke(device, InputDeviceChange.Enabled);
        }

        /// <summary>A disabled device drops its queued events and is reset to rest.</summary>
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            // The keepSendingEvents argument is ignored in this stub, while Unity passes it on to
            // the native backend. Events already queued for the device stay in the queue, and
            // Update skips them while the device is disabled.
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!device.m_Enabled)
                return;
            device.m_Enabled = false;
            device.ResetState();
            RefreshActions();
            onDeviceChange?.Invoke(device, InputDeviceChange.Disabled);
        }

        public static InputDevice GetDeviceById(int deviceId)
        {
            foreach (var device in s_Devices)
                if (device.m_DeviceId == deviceId)
                    return device;
            return null;
        }

        /// <summary>A negative time stamps the event with the current time.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double eventTime = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (!device.m_Added)
                throw new InvalidOperationException($"Cannot queue state event for device '{device}' because the device has not been added to the system");
            s_Queue.Add(new InputEventData { device = device, state = state, time = eventTime < 0 ? currentTime : eventTime });
        }

        public static void Update()
        {
            s_UpdateStep++;
            foreach (var action in s_EnabledActions.ToArray())
                action.RunInitialStateCheck();
            var queued = s_Queue.ToArray();
            s_Queue.Clear();
            foreach (var evt in queued)
            {
                var device = evt.device;
                if (!device.m_Added || !device.m_Enabled)
                    continue;
                var before = device.m_State;
                var after = (float[])before.Clone();
                if (!device.WriteState(evt.state, after))
                    continue;
                device.m_State = after;
                device.m_LastUpdateTime = evt.time;
                device.m_LastUpdateStep = s_UpdateStep;
                foreach (var button in device.Buttons())
                {
                    var was = button.IsValueConsideredPressed(button.ReadFrom(before));
                    var now = button.IsValueConsideredPressed(button.ReadFrom(after));
                    if (now && !was)
                        button.m_PressedStep = s_UpdateStep;
                    else if (was && !now)
                        button.m_ReleasedStep = s_UpdateStep;
                }
                device.MakeCurrent();
                foreach (var action in s_EnabledActions.ToArray())
                    action.OnDeviceStateChanged(device, before, after, evt.time);
                foreach (var operation in s_Rebinds.ToArray())
                    operation.OnDeviceStateChanged(device, before, after);
            }
            foreach (var operation in s_Rebinds.ToArray())
                operation.OnUpdate();
        }

        /// <summary>The engine loop's per-frame input update, run before the behaviours' Update.</summary>
        internal static void RunFrameUpdate()
        {
            // ProcessEventsInFixedUpdate also reaches this call, so in that mode this stub still
            // processes events once per frame before the behaviours' Update. Unity processes them
            // in the fixed update instead.
            if (settings.updateMode != InputSettings.UpdateMode.ProcessEventsManually)
                Update();
        }

        public static InputControlLayout LoadLayout(string name)
        {
            if (string.IsNullOrEmpty(name) || !s_Layouts.TryGetValue(name, out var entry))
                return null;
            if (s_LoadedLayouts.TryGetValue(name, out var loaded))
                return loaded;
            InputControl sample;
            if (typeof(InputDevice).IsAssignableFrom(entry.type))
                sample = (InputDevice)Activator.CreateInstance(entry.type);
            else
                sample = new InputDevice().Add((InputControl)Activator.CreateInstance(entry.type), entry.name);
            var items = new InputControlLayout.ControlItem[sample.m_Children.Count];
            for (var i = 0; i < items.Length; i++)
            {
                var child = sample.m_Children[i];
                items[i] = new InputControlLayout.ControlItem
                {
                    name = child.m_Name,
                    layout = LayoutNameOf(child.GetType()),
                    displayName = child.displayName,
                    shortDisplayName = child.shortDisplayName,
                    aliases = child.aliases
                };
            }
            loaded = new InputControlLayout(entry.name, entry.type, entry.baseName, items);
            s_LoadedLayouts[name] = loaded;
            return loaded;
        }

        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            if (string.IsNullOrEmpty(firstLayoutName) || string.IsNullOrEmpty(secondLayoutName))
                return false;
            var name = firstLayoutName;
            for (var guard = 0; guard < 32 && name != null; guard++)
            {
                if (string.Equals(name, secondLayoutName, StringComparison.OrdinalIgnoreCase))
                    return true;
                name = s_Layouts.TryGetValue(name, out var entry) ? entry.baseName : null;
            }
            return false;
        }

        /// <summary>Removes a layout and the added devices that use it.</summary>
        public static void RemoveLayout(string name)
        {
            if (string.IsNullOrEmpty(name) || !s_Layouts.TryGetValue(name, out var entry))
                return;
            foreach (var device in s_Devices.ToArray())
                if (device.GetType() == entry.type)
                    RemoveDevice(device);
            s_Layouts.Remove(name);
            s_LayoutByType.Remove(entry.type);
            s_LoadedLayouts.Remove(name);
        }

        internal static string LayoutNameOf(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (s_LayoutByType.TryGetValue(t, out var name))
                    return t == type ? name : type.Name;
            return type.Name;
        }

        /// <summary>The layout of the nearest standard device class ("Gamepad" for a Gamepad subclass): a device's display name.</summary>
        private static string StandardLayoutOf(Type type)
        {
            for (var t = type; t != null && t != typeof(InputDevice); t = t.BaseType)
                if (t.Assembly == typeof(InputDevice).Assembly && s_LayoutByType.TryGetValue(t, out var name))
                    return name;
            return LayoutNameOf(type);
        }

        internal static void RefreshActions()
        {
            foreach (var action in s_EnabledActions.ToArray())
                action.Refresh();
        }

        private static void RegisterLayout(string name, Type type, string baseName)
        {
            s_Layouts[name] = new LayoutEntry { name = name, type = type, baseName = baseName };
            s_LoadedLayouts.Remove(name);
            s_LayoutByType[type] = name;
        }

        /// <summary>A device class that was never registered gets a layout named after it, based on its base class's layout.</summary>
        private static void EnsureLayoutFor(Type type)
        {
            if (s_LayoutByType.ContainsKey(type) || type == typeof(InputDevice))
                return;
            EnsureLayoutFor(type.BaseType);
            var baseName = type.BaseType == typeof(InputDevice) ? null : LayoutNameOf(type.BaseType);
            RegisterLayout(type.Name, type, baseName);
        }

        private static string UniqueName(string baseName)
        {
            var candidate = baseName;
            for (var number = 1; s_Devices.Exists(device => string.Equals(device.m_Name, candidate, StringComparison.OrdinalIgnoreCase)); number++)
                candidate = baseName + number;
            return candidate;
        }
    }
}
