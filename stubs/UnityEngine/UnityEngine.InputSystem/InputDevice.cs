// Stand-in for the Unity Input System package (UnityEngine.InputSystem): InputDevice, the root of a control tree, and InputDeviceChange.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled,
        UsageChanged,
        ConfigurationChanged,
        SoftReset,
        HardReset
    }

    /// <summary>
    /// A device holds the state of all its controls. Only code adds devices (InputSystem.AddDevice):
    /// nothing comes from the OS, so no device is native.
    /// </summary>
    public class InputDevice : InputControl
    {
        internal float[] m_State = Array.Empty<float>();
        internal int m_DeviceId;
        internal bool m_Added;
        internal bool m_Enabled = true;
        internal double m_LastUpdateTime;
        internal int m_LastUpdateStep = -1;
        internal InputDeviceDescription m_Description;
        private InputControl[] m_AllControls;
        private ButtonControl[] m_Buttons;

        public InputDevice()
        {
            m_Device = this;
        }

        public int deviceId => m_DeviceId;
        public bool added => m_Added;
        public bool enabled => m_Enabled;
        public bool native => false;
        public InputDeviceDescription description => m_Description;
        public double lastUpdateTime => m_LastUpdateTime;
        public bool wasUpdatedThisFrame => m_LastUpdateStep == InputSystem.s_UpdateStep;
        public ReadOnlyArray<InputControl> allControls => AllControls();

        /// <summary>Makes this device the current one of its kind (Keyboard.current, Gamepad.current...).</summary>
        public virtual void MakeCurrent()
        {
        }

        public override object ReadValueAsObject() => null;
        internal override float MagnitudeIn(float[] state) => 0f;
        internal override object ValueIn(float[] state) => null;

        /// <summary>Writes a state struct into a state array; false when the struct is not this device's format.</summary>
        internal virtual bool WriteState(object state, float[] target) => false;

        internal virtual void OnAdded()
        {
        }

        internal virtual void OnRemoved()
        {
        }

        internal int AllocateSlot()
        {
            Array.Resize(ref m_State, m_State.Length + 1);
            m_AllControls = null;
            m_Buttons = null;
            return m_State.Length - 1;
        }

        internal InputControl[] AllControls()
        {
            if (m_AllControls == null)
            {
                var list = new List<InputControl>();
                CollectDescendants(list);
                m_AllControls = list.ToArray();
            }
            return m_AllControls;
        }

        internal ButtonControl[] Buttons()
        {
            if (m_Buttons == null)
            {
                var list = new List<ButtonControl>();
                foreach (var control in AllControls())
                    if (control is ButtonControl button)
                        list.Add(button);
                m_Buttons = list.ToArray();
            }
            return m_Buttons;
        }

        internal void ResetState()
        {
            Array.Clear(m_State, 0, m_State.Length);
        }
    }
}
