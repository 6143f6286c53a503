// Stand-in for the Unity engine (UnityEngine.CoreModule): a property block keeps the values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object value) && value is Color color ? color : default(Color);

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out object value) && value is float number ? number : 0f;

        internal void CopyTo(MaterialPropertyBlock target)
        {
            target.values.Clear();
            foreach (var pair in values) target.values[pair.Key] = pair.Value;
        }
    }
}
