// Stand-in for the Unity Input System package (UnityEngine.InputSystem): InputAction, a named input read from its bound controls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    /// <summary>
    /// While enabled, an action resolves its bindings' effective paths against the added, enabled
    /// devices (only those of its map's or asset's device list when one is set). Each binding, or
    /// 2DVector composite, keeps the value it last saw; a bound control's value is only taken when
    /// it changes, except that Value actions read the current values once after being enabled.
    /// The action's value is the one with the largest actuation. Button actions are pressed at the
    /// settings' press point; presses, releases and performs are stamped with the input update.
    /// </summary>
    public sealed class InputAction : IDisposable
    {
        internal string m_Name;
        internal InputActionType m_Type;
        internal string m_ExpectedControlType;
        internal readonly Guid m_Id = Guid.NewGuid();
        internal InputActionMap m_ActionMap;
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();

        private bool m_Enabled;
        private InputActionPhase m_Phase = InputActionPhase.Disabled;
        private List<Entry> m_Entries = new List<Entry>();
        private Entry m_Active;
        private object m_Value;
        private float m_Magnitude;
        private bool m_IsPressed;
        private bool m_InitialCheckPending;
        private int m_PressedStep = -1;
        private int m_ReleasedStep = -1;
        private int m_PerformedStep = -1;
        private double m_Time;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Name = name;
            m_Type = type;
            m_ExpectedControlType = expectedControlType;
            // This stub stores interactions and processors on the binding but never applies them,
            // whereas the Input System runs processors on the bound controls' values and lets
            // interactions drive the phases.
            if (!string.IsNullOrEmpty(binding))
                AddBindingInternal(new InputBinding { path = binding, interactions = interactions, processors = processors });
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public string name => m_Name;
        public InputActionType type => m_Type;
        public Guid id => m_Id;
        public string expectedControlType => m_ExpectedControlType;
        public InputActionMap actionMap => m_ActionMap;
        public bool enabled => m_Enabled;
        public InputActionPhase phase => m_Phase;
        public bool triggered => WasPerformedThisFrame();
        public InputControl activeControl => m_Enabled ? m_Active?.driver : null;
        public ReadOnlyArray<InputBinding> bindings => m_Bindings.ToArray();

        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var result = new List<InputControl>();
                foreach (var entry in m_Enabled ? m_Entries : Resolve())
                    foreach (var control in entry.Controls())
                        if (!result.Contains(control))
                            result.Add(control);
                return result.ToArray();
            }
        }

        public void Enable()
        {
            if (m_Enabled)
                return;
            m_Enabled = true;
            m_Phase = InputActionPhase.Waiting;
            m_Entries = Resolve();
            m_Active = null;
            m_Value = null;
            m_Magnitude = 0f;
            m_IsPressed = false;
            m_InitialCheckPending = m_Type != InputActionType.Button;
            InputSystem.s_EnabledActions.Add(this);
        }

        public void Disable()
        {
            if (!m_Enabled)
                return;
            var wasActive = m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed;
            if (wasActive)
            {
                m_Phase = InputActionPhase.Canceled;
                canceled?.Invoke(new CallbackContext(this));
            }
            m_Enabled = false;
            m_Phase = InputActionPhase.Disabled;
            m_Entries = new List<Entry>();
            m_Active = null;
            m_Value = null;
            m_Magnitude = 0f;
            m_IsPressed = false;
            m_InitialCheckPending = false;
            InputSystem.s_EnabledActions.Remove(this);
        }

        public void Dispose() => Disable();

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled || m_Value == null)
                return default;
            if (m_Value is TValue value)
                return value;
            throw new InvalidOperationException(
                $"Cannot read value of type '{typeof(TValue).Name}' from action '{m_Name}' (its value is a {m_Value.GetType().Name})");
        }

        public object ReadValueAsObject() => m_Enabled ? m_Value : null;

        public bool IsPressed() => m_Enabled && m_IsPressed;
        public bool WasPressedThisFrame() => m_Enabled && m_PressedStep == InputSystem.s_UpdateStep;
        public bool WasReleasedThisFrame() => m_Enabled && m_ReleasedStep == InputSystem.s_UpdateStep;
        public bool WasPerformedThisFrame() => m_Enabled && m_PerformedStep == InputSystem.s_UpdateStep;

        public override string ToString() => m_ActionMap != null ? $"{m_ActionMap.name}/{m_Name}" : m_Name;

        internal int AddBindingInternal(InputBinding binding)
        {
            binding.id = Guid.NewGuid();
            binding.action = m_Name;
            m_Bindings.Add(binding);
            if (m_Enabled)
                Refresh();
            return m_Bindings.Count - 1;
        }

        internal void SetBinding(int index, InputBinding binding)
        {
            m_Bindings[index] = binding;
            if (m_Enabled)
                Refresh();
        }

        /// <summary>Value actions take the current values of their controls at the first update after Enable.</summary>
        internal void RunInitialStateCheck()
        {
            if (!m_InitialCheckPending)
                return;
            m_InitialCheckPending = false;
            foreach (var entry in m_Entries)
                entry.Sample(null, null);
            Recompute(InputSystem.currentTime);
        }

        /// <summary>Resolves the bindings again (devices or overrides changed); unchanged bindings keep what they saw.</summary>
        internal void Refresh()
        {
            if (!m_Enabled)
                return;
            var fresh = Resolve();
            foreach (var entry in fresh)
            {
                var previous = m_Entries.Find(old => old.SameAs(entry));
                if (previous != null)
                {
                    entry.magnitude = previous.magnitude;
                    entry.value = previous.value;
                    entry.driver = previous.driver;
                    if (m_Active == previous)
                        m_Active = entry;
                }
                else if (m_Type != InputActionType.Button)
                {
                    entry.Sample(null, null);
                }
            }
            m_Entries = fresh;
            Recompute(InputSystem.currentTime);
        }

        internal void OnDeviceStateChanged(InputDevice device, float[] before, float[] after, double time)
        {
            if (!m_Enabled)
                return;
            var changed = false;
            foreach (var entry in m_Entries)
            {
                if (!entry.Involves(device))
                    continue;
                var old = entry.Read(device, before, out var oldMagnitude, out _);
                var now = entry.Read(device, after, out var magnitude, out var driver);
                if (Equals(old, now) && oldMagnitude == magnitude)
                    continue;
                entry.value = now;
                entry.magnitude = magnitude;
                entry.driver = driver;
                changed = true;
            }
            if (changed)
                Recompute(time);
        }

        private void Recompute(double time)
        {
            Entry best = null;
            foreach (var entry in m_Entries)
                if (entry.magnitude > 0f && (best == null || entry.magnitude > best.magnitude))
                    best = entry;
            if (best != null && m_Active != null && m_Active != best && m_Entries.Contains(m_Active) &&
                m_Active.magnitude == best.magnitude)
                best = m_Active;

            var value = best?.value;
            var magnitude = best?.magnitude ?? 0f;
            var changed = !Equals(value, m_Value) || magnitude != m_Magnitude || best != m_Active;
            m_Active = best;
            m_Value = value;
            m_Magnitude = magnitude;
            m_Time = time;

            var step = InputSystem.s_UpdateStep;
            // This stub releases the action as soon as the magnitude drops below the press point,
            // whereas the Input System releases only below the press point times
            // settings.buttonReleaseThreshold.
            var pressed = magnitude > 0f && magnitude >= InputSystem.settings.defaultButtonPressPoint;
            var becamePressed = pressed && !m_IsPressed;
            if (becamePressed)
                m_PressedStep = step;
            else if (!pressed && m_IsPressed)
                m_ReleasedStep = step;
            m_IsPressed = pressed;

            switch (m_Type)
            {
                case InputActionType.Button:
                    if (magnitude <= 0f)
                    {
                        if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed)
                            Fire(InputActionPhase.Canceled, canceled);
                        m_Phase = InputActionPhase.Waiting;
                        break;
                    }
                    if (m_Phase == InputActionPhase.Waiting)
                        Fire(InputActionPhase.Started, started);
                    if (becamePressed)
                    {
                        m_PerformedStep = step;
                        Fire(InputActionPhase.Performed, performed);
                    }
                    else if (!pressed && m_Phase == InputActionPhase.Performed)
                    {
                        m_Phase = InputActionPhase.Started;
                    }
                    break;
                case InputActionType.Value:
                    if (magnitude <= 0f)
                    {
                        if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed)
                            Fire(InputActionPhase.Canceled, canceled);
                        m_Phase = InputActionPhase.Waiting;
                        break;
                    }
                    if (m_Phase == InputActionPhase.Waiting)
                        Fire(InputActionPhase.Started, started);
                    if (changed || m_Phase == InputActionPhase.Started)
                    {
                        m_PerformedStep = step;
                        Fire(InputActionPhase.Performed, performed);
                    }
                    break;
                // PassThrough actions in this stub still go through the largest-actuation choice
                // above and perform only when its result changes, whereas the Input System skips
                // that choice and performs on each change of any bound control.
                default:
                    if (changed)
                    {
                        m_PerformedStep = step;
                        Fire(InputActionPhase.Performed, performed);
                    }
                    break;
            }
        }

        private void Fire(InputActionPhase newPhase, Action<CallbackContext> callback)
        {
            m_Phase = newPhase;
            callback?.Invoke(new CallbackContext(this));
        }

        private List<Entry> Resolve()
        {
            var result = new List<Entry>();
            var devices = new List<InputDevice>();
            var filter = m_ActionMap?.EffectiveDevices();
            foreach (var device in InputSystem.devices)
            {
                if (!device.enabled)
                    continue;
                if (filter.HasValue && filter.Value.IndexOf(candidate => candidate == device) < 0)
                    continue;
                devices.Add(device);
            }
            // This stub never consults binding groups or a bindingMask, whereas the Input System
            // skips bindings that fall outside the action's, map's or asset's bindingMask.
            for (var i = 0; i < m_Bindings.Count; i++)
            {
                var binding = m_Bindings[i];
                if (binding.isPartOfComposite)
                    continue;
                if (!binding.isComposite)
                {
                    foreach (var control in InputControlPath.Resolve(binding.effectivePath, devices))
                        result.Add(new Entry { bindingIndex = i, control = control });
                    continue;
                }
                // This stub reads every composite as a 2DVector, whatever its type, and ignores
                // part names other than up, down, left and right, whereas the Input System looks
                // up the composite type by name (such as 1DAxis or ButtonWithOneModifier) and
                // reads it accordingly.
                var parts = new List<InputControl>[4];
                var any = false;
                for (var p = i + 1; p < m_Bindings.Count && m_Bindings[p].isPartOfComposite; p++)
                {
                    var part = PartIndex(m_Bindings[p].name);
                    if (part < 0)
                        continue;
                    parts[part] ??= new List<InputControl>();
                    foreach (var control in InputControlPath.Resolve(m_Bindings[p].effectivePath, devices))
                    {
                        parts[part].Add(control);
                        any = true;
                    }
                }
                if (any)
                    result.Add(new Entry { bindingIndex = i, parts = parts });
            }
            return result;
        }

        /// <summary>Parts of a 2DVector composite: up, down, left, right.</summary>
        private static int PartIndex(string partName)
        {
            switch (partName?.ToLowerInvariant())
            {
                case "up": return 0;
                case "down": return 1;
                case "left": return 2;
                case "right": return 3;
                default: return -1;
            }
        }

        /// <summary>One resolved binding: a single control, or a 2DVector composite with its part controls.</summary>
        private sealed class Entry
        {
            public int bindingIndex;
            public InputControl control;
            public List<InputControl>[] parts;
            public float magnitude;
            public object value;
            public InputControl driver;

            public IEnumerable<InputControl> Controls()
            {
                if (control != null)
                {
                    yield return control;
                    yield break;
                }
                foreach (var list in parts)
                    if (list != null)
                        foreach (var part in list)
                            yield return part;
            }

            public bool Involves(InputDevice device)
            {
                foreach (var c in Controls())
                    if (c.m_Device == device)
                        return true;
                return false;
            }

            public bool SameAs(Entry other)
            {
                if (bindingIndex != other.bindingIndex || control != other.control)
                    return false;
                var mine = new List<InputControl>(Controls());
                var theirs = new List<InputControl>(other.Controls());
                return mine.Count == theirs.Count && mine.TrueForAll(theirs.Contains);
            }

            /// <summary>Takes the controls' current values.</summary>
            public void Sample(InputDevice device, float[] state)
            {
                value = Read(device, state, out magnitude, out driver);
            }

            /// <summary>Reads the value, with `state` standing in for `device`'s state when given.</summary>
            public object Read(InputDevice device, float[] state, out float actuation, out InputControl drivingControl)
            {
                if (control != null)
                {
                    var s = StateOf(control, device, state);
                    actuation = control.MagnitudeIn(s);
                    drivingControl = control;
                    return control.ValueIn(s);
                }
                drivingControl = null;
                var best = 0f;
                var amounts = new float[4];
                for (var p = 0; p < 4; p++)
                {
                    if (parts[p] == null)
                        continue;
                    foreach (var part in parts[p])
                    {
                        var amount = part.MagnitudeIn(StateOf(part, device, state));
                        amounts[p] = Math.Max(amounts[p], amount);
                        if (amount > best)
                        {
                            best = amount;
                            drivingControl = part;
                        }
                    }
                }
                var vector = new Vector2(amounts[3] - amounts[2], amounts[0] - amounts[1]);
                if (vector.sqrMagnitude > 0f)
                    vector = vector.normalized;
                actuation = vector.magnitude;
                return vector;
            }

            private static float[] StateOf(InputControl control, InputDevice device, float[] state)
                => state != null && control.m_Device == device ? state : control.m_Device.m_State;
        }

        public struct CallbackContext
        {
            private readonly InputAction m_Action;

            internal CallbackContext(InputAction action)
            {
                m_Action = action;
            }

            public InputAction action => m_Action;
            public InputControl control => m_Action?.activeControl;
            public InputActionPhase phase => m_Action?.phase ?? InputActionPhase.Disabled;
            public double time => m_Action?.m_Time ?? 0.0;
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => m_Action == null ? default : m_Action.ReadValue<TValue>();
        }
    }
}
