/*
 * Loads saved rebinding overrides from JSON into an action map and keeps them only if they pass
 * every check. TryRestore first clears existing overrides. It then applies each saved entry to the
 * first plain binding of its control-scheme group, after TryPath has validated and rewritten the
 * entry's path. Finally it checks that no two of the four actions share a path within a group. Any
 * failure clears the overrides again, so the map ends with either the full saved set or its
 * defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace Bririno.Ascent
{
    public static class InputBindingRestore
    {
        /// <summary>
        /// These are the only actions that may be overridden and that the conflict check covers;
        /// each must exist in the map or FindAction throws.
        /// </summary>
        static readonly string[] Actions = { "Attack", "Dash", "Skill", "Revive" };

        [Serializable] sealed class SavedBindings { public Entry[] bindings; }
        [Serializable] sealed class Entry
        {
            public string action; public string id; public string path;
            public string interactions; public string processors;
        }

        /// <summary>
        /// Blank input returns true with an empty failure and leaves the defaults. On failure,
        /// failure holds the exception's type name, such as FormatException.
        /// </summary>
        public static bool TryRestore(InputActionMap map, string json, out string failure)
        {
            failure = string.Empty;
            try
            {
                map.RemoveAllBindingOverrides();
                if (string.IsNullOrWhiteSpace(json)) return true;
                if (json.Length > 16 * 1024) throw new FormatException();
                var saved = JsonUtility.FromJson<SavedBindings>(json);
                // Eight entries allows one per action per group.
                if (saved?.bindings == null || saved.bindings.Length > 8) throw new FormatException();
                var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in saved.bindings)
                {
                    // Entries may carry no interactions or processors; the text null counts as
                    // none.
                    if (entry == null || !NoModifier(entry.interactions) || !NoModifier(entry.processors))
                        throw new FormatException();
                    // Entry actions must be written as the map name, a slash and the action name,
                    // with exact case.
                    var shortName = Array.Find(Actions, candidate => entry.action == map.name + "/" + candidate);
                    if (shortName == null || !TryPath(entry.path, out string group, out string normalized))
                        throw new FormatException();
                    // A second entry for the same action and group is rejected.
                    if (!targets.Add(shortName + "/" + group)) throw new FormatException();
                    var action = map.FindAction(shortName, true);
                    int primary = PrimaryBinding(action, group);
                    if (primary < 0) throw new FormatException();
                    action.ApplyBindingOverride(primary, normalized);
                }
                // Checked only after all overrides are applied, so a swap of two keys is judged
                // with both entries in place.
                foreach (var group in new[] { "KeyboardMouse", "Gamepad" })
                {
                    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var actionName in Actions)
                    {
                        var action = map.FindAction(actionName, true);
                        int index = PrimaryBinding(action, group);
                        // effectivePath includes overrides, so a restored key that matches another
                        // action's default binding is rejected too.
                        if (index < 0 || !paths.Add(action.bindings[index].effectivePath)) throw new FormatException();
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                map.RemoveAllBindingOverrides();
                failure = exception.GetType().Name;
                return false;
            }
        }

        static bool NoModifier(string value) => string.IsNullOrEmpty(value) || value == "null";

        /// <summary>
        /// Needs an exact groups match, so a binding listed under several groups is never chosen.
        /// Returns -1 when the action has no plain binding for the group.
        /// </summary>
        public static int PrimaryBinding(InputAction action, string group)
        {
            for (int index = 0; index < action.bindings.Count; index++)
            {
                var binding = action.bindings[index];
                if (!binding.isComposite && !binding.isPartOfComposite && binding.groups == group)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Accepts only Keyboard or Gamepad layouts, or layouts based on them, and rewrites the
        /// device to that base. Example: &lt;Keyboard&gt;/SPACE becomes &lt;Keyboard&gt;/space in
        /// group KeyboardMouse.
        /// </summary>
        static bool TryPath(string value, out string group, out string normalized)
        {
            group = normalized = null;
            if (string.IsNullOrEmpty(value) || value.Length > 160 || value[0] != '<') return false;
            int separator = value.IndexOf(">/", StringComparison.Ordinal);
            // Rejects a missing separator and an empty device name such as <>/x.
            if (separator <= 1) return false;
            string device = value.Substring(1, separator - 1);
            string rest = value.Substring(separator + 2);
            bool keyboard = device == "Keyboard" || InputSystem.IsFirstLayoutBasedOnSecond(device, "Keyboard");
            bool gamepad = device == "Gamepad" || InputSystem.IsFirstLayoutBasedOnSecond(device, "Gamepad");
            if (!keyboard && !gamepad) return false;
            string root = keyboard ? "Keyboard" : "Gamepad";
            // Escape on keyboards and start on gamepads are refused.
            if (keyboard && rest.Equals("escape", StringComparison.OrdinalIgnoreCase)) return false;
            if (gamepad && rest.Equals("start", StringComparison.OrdinalIgnoreCase)) return false;
            string type = root;
            var parts = new List<string>();
            // Each segment is looked up among the current layout's controls by name or alias,
            // ignoring case, and the control's canonical name is kept. The matched control's
            // layout then becomes the layout searched for the next segment.
            foreach (string part in rest.Split('/'))
            {
                bool matched = false;
                var layout = InputSystem.LoadLayout(type);
                if (layout == null || part.Length == 0) return false;
                foreach (var item in layout.controls)
                {
                    bool aliased = string.Equals(item.name.ToString(), part, StringComparison.OrdinalIgnoreCase);
                    foreach (var alias in item.aliases)
                        aliased |= string.Equals(alias.ToString(), part, StringComparison.OrdinalIgnoreCase);
                    if (!aliased || item.isModifyingExistingControl) continue;
                    type = item.layout.ToString(); parts.Add(item.name.ToString()); matched = true; break;
                }
                if (!matched) return false;
            }
            // The final control must be a button or based on one, so axes and sticks cannot be
            // bound.
            if (type != "Button" && !InputSystem.IsFirstLayoutBasedOnSecond(type, "Button")) return false;
            group = keyboard ? "KeyboardMouse" : "Gamepad";
            normalized = "<" + root + ">/" + string.Join("/", parts);
            return true;
        }
    }
}
