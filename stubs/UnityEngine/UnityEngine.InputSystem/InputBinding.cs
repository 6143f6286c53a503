// Stand-in for the Unity Input System package (UnityEngine.InputSystem): InputBinding, one path an action listens to.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A binding's path, its override (what rebinding writes) and its groups. A composite binding
    /// ("2DVector") is followed by its part bindings ("Up", "Down"...).
    /// </summary>
    public struct InputBinding
    {
        [Flags]
        public enum DisplayStringOptions
        {
            DontUseShortDisplayNames = 1 << 0,
            DontOmitDevice = 1 << 1,
            DontIncludeInteractions = 1 << 2,
            IgnoreBindingOverrides = 1 << 3
        }

        public Guid id { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;

        public override string ToString() => $"{action}:{effectivePath}";
    }
}
