// Stand-in for the Unity Input System package (UnityEngine.InputSystem.Layouts): layouts (the control lists of a device or control type) and device descriptions.
using System;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Layouts
{
    /// <summary>The direct child controls of a registered layout, as InputSystem.LoadLayout describes them.</summary>
    public class InputControlLayout
    {
        private readonly ControlItem[] m_Controls;

        internal InputControlLayout(string name, Type type, string baseLayout, ControlItem[] controls)
        {
            this.name = name;
            this.type = type;
            m_Controls = controls;
            baseLayouts = string.IsNullOrEmpty(baseLayout) ? new InternedString[0] : new[] { new InternedString(baseLayout) };
        }

        public InternedString name { get; }
        public Type type { get; }
        public ReadOnlyArray<InternedString> baseLayouts { get; }
        public ReadOnlyArray<ControlItem> controls => m_Controls;

        public struct ControlItem
        {
            public InternedString name { get; internal set; }
            public InternedString layout { get; internal set; }
            public string displayName { get; internal set; }
            public string shortDisplayName { get; internal set; }
            public ReadOnlyArray<InternedString> aliases { get; internal set; }
            public bool isModifyingExistingControl { get; internal set; }
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class InputControlLayoutAttribute : Attribute
    {
        public Type stateType { get; set; }
        public string displayName { get; set; }
    }

    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
        public string version { get; set; }
        /// <summary>
        /// This stub has no capabilities field, which the Input System's InputDeviceDescription
        /// has, so empty here checks only these six strings.
        /// </summary>
        public bool empty => string.IsNullOrEmpty(interfaceName) && string.IsNullOrEmpty(deviceClass) &&
                             string.IsNullOrEmpty(manufacturer) && string.IsNullOrEmpty(product) &&
                             string.IsNullOrEmpty(serial) && string.IsNullOrEmpty(version);
    }
}
