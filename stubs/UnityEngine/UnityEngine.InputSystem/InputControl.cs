// Stand-in for the Unity Input System package (UnityEngine.InputSystem): InputControl, the node of a device's control tree.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A control reads its value from its device's state (an array of floats, one slot per leaf
    /// control). Controls are built by the device's constructor and never change afterwards.
    /// </summary>
    public abstract class InputControl
    {
        internal InputDevice m_Device;
        internal InputControl m_Parent;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal string m_Name;
        internal string m_DisplayName;
        internal string m_ShortDisplayName;
        internal string[] m_Aliases = Array.Empty<string>();
        internal bool m_Synthetic;

        public string name => m_Name;
        public string displayName => m_DisplayName ?? m_Name;
        public string shortDisplayName => m_ShortDisplayName;
        public string layout => InputSystem.LayoutNameOf(GetType());
        public string path => m_Parent == null ? "/" + m_Name : m_Parent.path + "/" + m_Name;
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;
        public bool synthetic => m_Synthetic;
        public ReadOnlyArray<InputControl> children => m_Children.ToArray();

        public ReadOnlyArray<InternedString> aliases
        {
            get
            {
                var result = new InternedString[m_Aliases.Length];
                for (var i = 0; i < result.Length; i++)
                    result[i] = new InternedString(m_Aliases[i]);
                return result;
            }
        }

        public InputControl TryGetChildControl(string path)
        {
            InputControl control = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                // Each part matches only a child's name or alias here, while Unity's
                // TryGetChildControl also takes path patterns such as "*" or "<Button>" in a part.
                control = control.FindChild(part);
                if (control == null)
                    return null;
            }
            return control;
        }

        public float EvaluateMagnitude() => MagnitudeIn(m_Device.m_State);
        public abstract object ReadValueAsObject();
        public override string ToString() => $"{layout}:{path}";

        internal abstract float MagnitudeIn(float[] state);
        internal abstract object ValueIn(float[] state);

        /// <summary>Called once the control knows its parent and device: leaf controls take a state slot here.</summary>
        internal virtual void Setup()
        {
        }

        internal bool IsNamed(string text)
        {
            if (string.Equals(m_Name, text, StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var alias in m_Aliases)
                if (string.Equals(alias, text, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        internal InputControl FindChild(string text)
        {
            foreach (var child in m_Children)
                if (child.IsNamed(text))
                    return child;
            return null;
        }

        internal TControl Add<TControl>(TControl control, string name, string displayName = null, string shortDisplayName = null, params string[] aliases)
            where TControl : InputControl
        {
            control.m_Name = name;
            control.m_DisplayName = displayName;
            control.m_ShortDisplayName = shortDisplayName;
            control.m_Aliases = aliases ?? Array.Empty<string>();
            control.m_Parent = this;
            control.m_Device = m_Device;
            m_Children.Add(control);
            control.Setup();
            return control;
        }

        internal void CollectDescendants(List<InputControl> into)
        {
            foreach (var child in m_Children)
            {
                into.Add(child);
                child.CollectDescendants(into);
            }
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue() => ReadFrom(m_Device.m_State);
        /// <summary>
        /// This stub always returns the type's zero value, whatever the control. Unity reads the
        /// value from the device's default state, which a layout can set to something other than
        /// zero.
        /// </summary>
        public TValue ReadDefaultValue() => default;
        public TValue ReadValueFromEvent(InputEventPtr inputEvent) => ReadFrom(inputEvent.StateAfterEvent(m_Device));
        public override object ReadValueAsObject() => ReadValue();

        internal abstract TValue ReadFrom(float[] state);
        internal override object ValueIn(float[] state) => ReadFrom(state);
    }
}
