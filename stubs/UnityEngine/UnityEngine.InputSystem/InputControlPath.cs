// Stand-in for the Unity Input System package (UnityEngine.InputSystem): InputControlPath, control paths such as "<Gamepad>/dpad/up" or "/Keyboard1/space".
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A path is a device part then control names separated by '/'. The device part is "&lt;Layout&gt;"
    /// (any device of that layout or one based on it), "*" (any device) or a device name; each
    /// control part is a control name or alias (case ignored), "*" or "&lt;Layout&gt;".
    /// </summary>
    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 1 << 1,
            UseShortNames = 1 << 2
        }

        /// <summary>"&lt;Gamepad&gt;/leftStick/up" reads "Left Stick/Up [Gamepad]", or "Left Stick/Up" when the device is omitted.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            var parts = Split(path);
            if (parts.Length == 0)
                return string.Empty;
            var names = DisplayNames(parts, (options & HumanReadableStringOptions.UseShortNames) != 0);
            var result = string.Join("/", names);
            if ((options & HumanReadableStringOptions.OmitDevice) == 0)
            {
                // The device part is shown exactly as written inside its brackets, whether it is a
                // layout name or a device name. Unity shows a layout's display name there when the
                // layout has one.
                var device = Unwrap(parts[0]);
                result = result.Length == 0 ? device : result + " [" + device + "]";
            }
            return result;
        }

        internal static string[] Split(string path)
        {
            var parts = new List<string>();
            foreach (var part in path.Split('/'))
                if (part.Length > 0)
                    parts.Add(part);
            return parts.ToArray();
        }

        /// <summary>Display names of the control parts (not the device), read from the layouts.</summary>
        internal static string[] DisplayNames(string[] parts, bool shortNames)
        {
            var names = new string[Math.Max(0, parts.Length - 1)];
            var layout = parts.Length > 0 && IsLayoutPart(parts[0]) ? Unwrap(parts[0]) : null;
            for (var i = 1; i < parts.Length; i++)
            {
                string display = null;
                var loaded = layout == null ? null : InputSystem.LoadLayout(layout);
                layout = null;
                if (loaded != null)
                {
                    foreach (var item in loaded.controls)
                    {
                        var matches = string.Equals(item.name, parts[i], StringComparison.OrdinalIgnoreCase);
                        foreach (var alias in item.aliases)
                            matches |= string.Equals(alias, parts[i], StringComparison.OrdinalIgnoreCase);
                        if (!matches)
                            continue;
                        display = shortNames && !string.IsNullOrEmpty(item.shortDisplayName) ? item.shortDisplayName : item.displayName;
                        layout = item.layout;
                        break;
                    }
                }
                names[i - 1] = display ?? parts[i];
            }
            return names;
        }

        internal static List<InputControl> Resolve(string path, IEnumerable<InputDevice> devices)
        {
            var result = new List<InputControl>();
            if (string.IsNullOrEmpty(path))
                return result;
            var parts = Split(path);
            if (parts.Length < 2)
                return result;
            foreach (var device in devices)
                if (PartMatches(parts[0], device))
                    Collect(device, parts, 1, result);
            return result;
        }

        /// <summary>True when the control is the one the path names.</summary>
        internal static bool Matches(string path, InputControl control) => MatchesChain(path, control, false);

        /// <summary>True when the path names the control or one of its parents (its device, for "&lt;Gamepad&gt;").</summary>
        internal static bool MatchesPrefix(string path, InputControl control) => MatchesChain(path, control, true);

        private static bool MatchesChain(string path, InputControl control, bool prefix)
        {
            if (string.IsNullOrEmpty(path) || control == null)
                return false;
            var chain = new List<InputControl>();
            for (var c = control; c != null; c = c.m_Parent)
                chain.Insert(0, c);
            var parts = Split(path);
            if (parts.Length == 0 || parts.Length > chain.Count || (!prefix && parts.Length != chain.Count))
                return false;
            for (var i = 0; i < parts.Length; i++)
                if (!PartMatches(parts[i], chain[i]))
                    return false;
            return true;
        }

        private static void Collect(InputControl parent, string[] parts, int index, List<InputControl> into)
        {
            if (index == parts.Length)
            {
                if (!into.Contains(parent))
                    into.Add(parent);
                return;
            }
            foreach (var child in parent.m_Children)
                if (PartMatches(parts[index], child))
                    Collect(child, parts, index + 1, into);
        }

        /// <summary>
        /// Usage parts in braces, such as "{Submit}", are compared here as plain names, so they
        /// match only a control literally named that way. Unity matches them against control
        /// usages.
        /// </summary>
        private static bool PartMatches(string part, InputControl control)
        {
            if (part == "*")
                return true;
            if (IsLayoutPart(part))
            {
                var wanted = Unwrap(part);
                return InputSystem.IsFirstLayoutBasedOnSecond(control.layout, wanted);
            }
            return control.IsNamed(part);
        }

        private static bool IsLayoutPart(string part) => part.Length > 2 && part[0] == '<' && part[part.Length - 1] == '>';

        private static string Unwrap(string part) => IsLayoutPart(part) ? part.Substring(1, part.Length - 2) : part;

        internal static string Describe(InputControl control)
        {
            var builder = new StringBuilder("<").Append(control.m_Device.layout).Append('>');
            var relative = control.path.Substring(control.m_Device.path.Length);
            return builder.Append(relative).ToString();
        }
    }
}
