// Stand-in for the Unity Input System package (UnityEngine.InputSystem): binding overrides, their JSON, binding display strings and interactive rebinding.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var binding = BindingAt(action, bindingIndex);
            binding.overridePath = path;
            action.SetBinding(bindingIndex, binding);
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            var binding = BindingAt(action, bindingIndex);
            binding.overridePath = null;
            action.SetBinding(bindingIndex, binding);
        }

        public static void RemoveAllBindingOverrides(this InputActionMap actionMap)
        {
            foreach (var action in actionMap.m_Actions)
                for (var i = 0; i < action.m_Bindings.Count; i++)
                    if (action.m_Bindings[i].overridePath != null)
                        action.RemoveBindingOverride(i);
        }

        /// <summary>{"bindings":[{"action":"Map/Action","id":"...","path":"&lt;Keyboard&gt;/p","interactions":"","processors":""}]}</summary>
        public static string SaveBindingOverridesAsJson(this InputActionMap actionMap)
        {
            var json = new StringBuilder("{\"bindings\":[");
            var first = true;
            foreach (var action in actionMap.m_Actions)
                foreach (var binding in action.m_Bindings)
                {
                    if (binding.overridePath == null)
                        continue;
                    if (!first)
                        json.Append(',');
                    first = false;
                    // Interactions and processors are always written as empty strings, whereas the
                    // Input System writes any interaction and processor overrides the binding has.
                    json.Append("{\"action\":").Append(Quote(actionMap.name + "/" + action.name))
                        .Append(",\"id\":").Append(Quote(binding.id.ToString()))
                        .Append(",\"path\":").Append(Quote(binding.overridePath))
                        .Append(",\"interactions\":\"\",\"processors\":\"\"}");
                }
            return json.Append("]}").ToString();
        }

        /// <summary>Entries are matched to bindings by id; entries naming no binding of this map are skipped.</summary>
        public static void LoadBindingOverridesFromJson(this InputActionMap actionMap, string json, bool removeExisting = true)
        {
            if (json == null)
                throw new ArgumentNullException(nameof(json));
            if (removeExisting)
                actionMap.RemoveAllBindingOverrides();
            if (string.IsNullOrWhiteSpace(json))
                return;
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("bindings", out var entries) || entries.ValueKind != JsonValueKind.Array)
                return;
            foreach (var entry in entries.EnumerateArray())
            {
                var id = entry.TryGetProperty("id", out var idValue) ? idValue.GetString() : null;
                var path = entry.TryGetProperty("path", out var pathValue) ? pathValue.GetString() : null;
                if (!Guid.TryParse(id, out var guid))
                    continue;
                foreach (var action in actionMap.m_Actions)
                    for (var i = 0; i < action.m_Bindings.Count; i++)
                        if (action.m_Bindings[i].id == guid)
                            action.ApplyBindingOverride(i, path ?? string.Empty);
            }
        }

        /// <summary>
        /// The bound control's display name from its layout ("Space", "Left Shift", "Start"); short
        /// names ("A" for the south button) unless told not to; a 2DVector composite joins its parts
        /// as up/left/down/right.
        /// </summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex,
            InputBinding.DisplayStringOptions options = default)
        {
            var binding = BindingAt(action, bindingIndex);
            if (binding.isComposite)
            {
                var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var order = new List<string>();
                for (var i = bindingIndex + 1; i < action.m_Bindings.Count && action.m_Bindings[i].isPartOfComposite; i++)
                {
                    var part = action.m_Bindings[i];
                    var text = PathDisplayString(EffectivePath(part, options), options);
                    if (parts.ContainsKey(part.name ?? string.Empty))
                        continue;
                    parts[part.name ?? string.Empty] = text;
                    order.Add(part.name ?? string.Empty);
                }
                var ordered = new List<string>();
                foreach (var name in new[] { "up", "left", "down", "right" })
                    if (parts.TryGetValue(name, out var text))
                        ordered.Add(text);
                foreach (var name in order)
                    if (Array.IndexOf(new[] { "up", "left", "down", "right" }, name.ToLowerInvariant()) < 0)
                        ordered.Add(parts[name]);
                return string.Join("/", ordered);
            }
            return PathDisplayString(EffectivePath(binding, options), options);
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
            => new RebindingOperation(action, bindingIndex);

        private static readonly JsonSerializerOptions s_JsonText = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static string Quote(string text) => JsonSerializer.Serialize(text, s_JsonText);

        private static string EffectivePath(InputBinding binding, InputBinding.DisplayStringOptions options)
            => (options & InputBinding.DisplayStringOptions.IgnoreBindingOverrides) != 0 ? binding.path : binding.effectivePath;

        private static string PathDisplayString(string path, InputBinding.DisplayStringOptions options)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            var parts = InputControlPath.Split(path);
            var names = InputControlPath.DisplayNames(parts, (options & InputBinding.DisplayStringOptions.DontUseShortDisplayNames) == 0);
            var text = string.Join(" ", names);
            if ((options & InputBinding.DisplayStringOptions.DontOmitDevice) != 0 && parts.Length > 0)
                text += " [" + parts[0].Trim('<', '>') + "]";
            return text;
        }

        private static InputBinding BindingAt(InputAction action, int bindingIndex)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (bindingIndex < 0 || bindingIndex >= action.m_Bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex), $"Binding index {bindingIndex} is out of range for action '{action}'");
            return action.m_Bindings[bindingIndex];
        }

        /// <summary>
        /// Waits, after Start, for a button of an added device to be pressed through queued state
        /// events. A press matching a canceling path cancels; otherwise, if it matches the required
        /// paths, it becomes the candidate, and after the optional wait for another press the
        /// candidate is written as the binding's override ("&lt;Keyboard&gt;/p") and OnComplete runs.
        /// </summary>
        public sealed class RebindingOperation : IDisposable
        {
            private readonly List<string> m_MatchPaths = new List<string>();
            private readonly List<string> m_CancelPaths = new List<string>();
            private Action<RebindingOperation> m_OnComplete;
            private Action<RebindingOperation> m_OnCancel;
            private float m_WaitSeconds;
            private InputControl m_Candidate;
            private float m_CandidateMagnitude;
            private double m_CandidateTime;
            private int m_BindingIndex;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                m_BindingIndex = bindingIndex;
            }

            public InputAction action { get; }
            public InputControl selectedControl { get; private set; }
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithControlsHavingToMatchPath(string path)
            {
                m_MatchPaths.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                m_CancelPaths.Add(binding);
                return this;
            }

            public RebindingOperation OnMatchWaitForAnother(float seconds)
            {
                m_WaitSeconds = seconds;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                m_OnComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                m_OnCancel = callback;
                return this;
            }

            public RebindingOperation Start()
            {
                if (started)
                    return this;
                if (action.enabled)
                    throw new InvalidOperationException($"Cannot rebind action '{action}' while it is enabled");
                if (m_BindingIndex < 0)
                    m_BindingIndex = action.m_Bindings.FindIndex(binding => !binding.isComposite);
                started = true;
                InputSystem.s_Rebinds.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled)
                    return;
                canceled = true;
                InputSystem.s_Rebinds.Remove(this);
                m_OnCancel?.Invoke(this);
            }

            public void Dispose()
            {
                InputSystem.s_Rebinds.Remove(this);
                m_OnComplete = null;
                m_OnCancel = null;
            }

            internal void OnDeviceStateChanged(InputDevice device, float[] before, float[] after)
            {
                if (!started || completed || canceled)
                    return;
                // Only button controls are watched here; the Input System also picks up other
                // controls, such as stick axes, unless they are excluded.
                foreach (var button in device.Buttons())
                {
                    if (button.m_Synthetic)
                        continue;
                    var now = button.ReadFrom(after);
                    if (!button.IsValueConsideredPressed(now) || button.IsValueConsideredPressed(button.ReadFrom(before)))
                        continue;
                    if (m_CancelPaths.Exists(path => InputControlPath.Matches(path, button)))
                    {
                        Cancel();
                        return;
                    }
                    if (m_MatchPaths.Count > 0 && !m_MatchPaths.Exists(path => InputControlPath.MatchesPrefix(path, button)))
                        continue;
                    if (m_Candidate != null && now <= m_CandidateMagnitude)
                        continue;
                    m_Candidate = button;
                    m_CandidateMagnitude = now;
                    m_CandidateTime = InputSystem.currentTime;
                }
                if (m_Candidate != null && m_WaitSeconds <= 0f)
                    Complete();
            }

            internal void OnUpdate()
            {
                if (m_Candidate != null && !completed && !canceled &&
                    InputSystem.currentTime - m_CandidateTime >= m_WaitSeconds)
                    Complete();
            }

            private void Complete()
            {
                selectedControl = m_Candidate;
                completed = true;
                InputSystem.s_Rebinds.Remove(this);
                if (m_BindingIndex >= 0 && m_BindingIndex < action.m_Bindings.Count)
                    action.ApplyBindingOverride(m_BindingIndex, InputControlPath.Describe(m_Candidate));
                m_OnComplete?.Invoke(this);
            }
        }
    }
}
