// Stand-in for the Unity engine (UnityEngine.CoreModule): shaders are named handles; property ids are stable.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> names = new List<string>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // The properties that the builtin shaders the game asks for by name declare.
        private static readonly Dictionary<string, string[]> builtinProperties = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Surface", "_MainTex", "_Color" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_MainTex", "_Color" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode" },
            ["Unlit/Color"] = new[] { "_Color" },
        };

        private readonly HashSet<int> declared = new HashSet<int>();

        private Shader(string shaderName)
        {
            name = shaderName;
            if (builtinProperties.TryGetValue(shaderName, out string[] properties))
                foreach (string property in properties) declared.Add(PropertyToID(property));
        }

        /// <summary>
        /// This stub always returns true, while Unity reports false for a shader that cannot run on
        /// the current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>The shader of that name; the same object each time.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any non-null name gives a shader here, made on first request and kept, unlike Unity,
            // whose Shader.Find returns null for a shader it cannot find.
            if (!found.TryGetValue(name, out Shader shader))
            {
                shader = new Shader(name);
                found[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = names.Count + 1;
                    ids[name] = id;
                    names.Add(name);
                }
                return id;
            }
        }

        internal bool Declares(int id) => declared.Contains(id);

        /// <summary>The shader's tag value, or the default when it has none.</summary>
        internal string Tag(string tag, string defaultValue)
        {
            if (tag == "RenderPipeline" && name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal))
                return "UniversalPipeline";
            return defaultValue;
        }
    }
}
