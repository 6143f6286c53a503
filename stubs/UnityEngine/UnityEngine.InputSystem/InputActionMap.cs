// Stand-in for the Unity Input System package (UnityEngine.InputSystem): action maps, action assets, action references and the code setup API (AddAction, AddBinding, AddCompositeBinding).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>A named set of actions. Its device list, or else its asset's, limits what the actions bind to.</summary>
    public sealed class InputActionMap : IDisposable
    {
        internal readonly List<InputAction> m_Actions = new List<InputAction>();
        internal InputActionAsset m_Asset;
        private readonly Guid m_Id = Guid.NewGuid();
        private ReadOnlyArray<InputDevice>? m_Devices;

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }
        public Guid id => m_Id;
        public InputActionAsset asset => m_Asset;
        public ReadOnlyArray<InputAction> actions => m_Actions.ToArray();
        public bool enabled => m_Actions.Exists(action => action.enabled);

        public ReadOnlyArray<InputDevice>? devices
        {
            get => m_Devices;
            set
            {
                m_Devices = value;
                foreach (var action in m_Actions)
                    action.Refresh();
            }
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        public void Enable()
        {
            foreach (var action in m_Actions)
                action.Enable();
        }

        public void Disable()
        {
            foreach (var action in m_Actions)
                action.Disable();
        }

        public void Dispose() => Disable();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null)
                throw new ArgumentNullException(nameof(actionNameOrId));
            foreach (var action in m_Actions)
                if (string.Equals(action.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) ||
                    action.id.ToString() == actionNameOrId.Trim('{', '}'))
                    return action;
            if (throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return null;
        }

        internal ReadOnlyArray<InputDevice>? EffectiveDevices() => m_Devices ?? m_Asset?.devices;

        public override string ToString() => name;
    }

    /// <summary>An asset holding action maps, as the UI input module's default actions are.</summary>
    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_ActionMaps = new List<InputActionMap>();
        private ReadOnlyArray<InputDevice>? m_Devices;

        public ReadOnlyArray<InputActionMap> actionMaps => m_ActionMaps.ToArray();

        public ReadOnlyArray<InputDevice>? devices
        {
            get => m_Devices;
            set
            {
                m_Devices = value;
                foreach (var map in m_ActionMaps)
                    foreach (var action in map.m_Actions)
                        action.Refresh();
            }
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        public void Enable()
        {
            foreach (var map in m_ActionMaps)
                map.Enable();
        }

        public void Disable()
        {
            foreach (var map in m_ActionMaps)
                map.Disable();
        }

        /// <summary>
        /// A null nameOrId does not throw here, and a map id wrapped in braces does not match; the
        /// Input System throws ArgumentNullException on null and accepts braced map ids.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (var map in m_ActionMaps)
                if (string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase) || map.id.ToString() == nameOrId)
                    return map;
            if (throwIfNotFound)
                throw new ArgumentException($"No action map '{nameOrId}' in asset", nameof(nameOrId));
            return null;
        }

        /// <summary>"Map/Action" or an action name looked up in every map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // A null actionNameOrId fails here with NullReferenceException, whereas the Input
            // System throws ArgumentNullException.
            var slash = actionNameOrId.IndexOf('/');
            if (slash > 0)
            {
                var action = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
                if (action != null)
                    return action;
            }
            else
            {
                foreach (var map in m_ActionMaps)
                {
                    var action = map.FindAction(actionNameOrId);
                    if (action != null)
                        return action;
                }
            }
            if (throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in asset", nameof(actionNameOrId));
            return null;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        private InputAction m_Action;

        public InputAction action => m_Action;

        public static InputActionReference Create(InputAction action)
        {
            if (action == null)
                return null;
            // The stub keeps the action object itself and accepts an action that belongs to no
            // asset; the Input System stores the asset and the action id, and throws
            // InvalidOperationException for an action outside an asset.
            var reference = new InputActionReference { m_Action = action };
            reference.name = action.ToString();
            return reference;
        }
    }

    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name) { m_Asset = asset };
            asset.m_ActionMaps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default,
            string binding = null, string interactions = null, string processors = null, string groups = null,
            string expectedControlType = null)
        {
            // Only duplicate names are checked here, so an empty name is accepted and actions can
            // be added to an enabled map; the Input System throws for both.
            if (map.FindAction(name) != null)
                throw new InvalidOperationException($"Map '{map.name}' already has an action called '{name}'");
            var action = new InputAction(name, type, null, interactions, processors, expectedControlType) { m_ActionMap = map };
            map.m_Actions.Add(action);
            if (!string.IsNullOrEmpty(binding))
                action.AddBindingInternal(new InputBinding { path = binding, interactions = interactions, processors = processors, groups = groups });
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null,
            string processors = null, string groups = null)
        {
            var index = action.AddBindingInternal(new InputBinding { path = path, interactions = interactions, processors = processors, groups = groups });
            return new BindingSyntax(action, index);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite,
            string interactions = null, string processors = null)
        {
            var index = action.AddBindingInternal(new InputBinding
            {
                name = composite, path = composite, interactions = interactions, processors = processors, isComposite = true
            });
            return new CompositeSyntax(action, index);
        }

        public struct BindingSyntax
        {
            private readonly InputAction m_Action;
            private readonly int m_BindingIndex;

            internal BindingSyntax(InputAction action, int bindingIndex)
            {
                m_Action = action;
                m_BindingIndex = bindingIndex;
            }

            public bool valid => m_Action != null;
        }

        public struct CompositeSyntax
        {
            private readonly InputAction m_Action;
            private readonly int m_CompositeIndex;

            internal CompositeSyntax(InputAction action, int compositeIndex)
            {
                m_Action = action;
                m_CompositeIndex = compositeIndex;
            }

            /// <summary>Adds a part binding ("Up", "Down", "Left", "Right") to the composite.</summary>
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                m_Action.AddBindingInternal(new InputBinding
                {
                    name = name, path = binding, groups = groups, processors = processors, isPartOfComposite = true
                });
                return this;
            }
        }
    }
}
