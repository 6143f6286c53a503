// Stand-in for the Unity engine (UnityEngine.CoreModule): materials keep their shader, properties and keywords.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        // Property ids with their values, keywords and switched-off passes; arrays are replaced,
        // never changed in place, so a copied material shares nothing with its source.
        private int[] ids = new int[0];
        private object[] values = new object[0];
        private string[] keywords = new string[0];
        private string[] disabledPasses = new string[0];
        private int queue = -1;
        private static Material defaultMaterial;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        /// <summary>A copy of the source: shader, properties, keywords and queue.</summary>
        public Material(Material source)
        {
            name = source.name;
            CopyFrom(source);
        }

        public Shader shader { get; set; }

        /// <summary>The material primitives are made with (one shared asset, as in Unity).</summary>
        internal static Material DefaultMaterial =>
            defaultMaterial ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        /// <summary>-1 means the shader's own queue: Geometry.</summary>
        public int renderQueue
        {
            // Unset, this always reads Geometry whatever the shader is. In Unity it gives the
            // shader's own queue, so a transparent shader would read Transparent.
            get => queue >= 0 ? queue : (int)RenderQueue.Geometry;
            set => queue = value;
        }

        /// <summary>The main colour: _BaseColor on URP shaders, _Color otherwise.</summary>
        public Color color
        {
            get => GetColor(MainColorId);
            set => SetColor(MainColorId, value);
        }

        private int MainColorId =>
            Has(BaseColorId) || (shader != null && shader.Declares(BaseColorId)) ? BaseColorId : ColorId;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => Has(nameID) || (shader != null && shader.Declares(nameID));

        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            if (Get(nameID) is Color color) return color;
            return nameID == ColorId || nameID == BaseColorId ? Color.white : default(Color);
        }

        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get(nameID) is float number ? number : 0f;

        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get(nameID) as Texture;

        public void EnableKeyword(string keyword)
        {
            if (!IsKeywordEnabled(keyword)) keywords = Append(keywords, keyword);
        }

        public bool IsKeywordEnabled(string keyword) => Array.IndexOf(keywords, keyword) >= 0;

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            bool off = Array.IndexOf(disabledPasses, passName) >= 0;
            if (!enabled && !off) disabledPasses = Append(disabledPasses, passName);
            else if (enabled && off) disabledPasses = Array.FindAll(disabledPasses, pass => pass != passName);
        }

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            // searchFallbacks is ignored here. In Unity, true also looks the tag up in the
            // shader's fallback shaders.
            return shader != null ? shader.Tag(tag, defaultValue) : defaultValue;
        }

        private void CopyFrom(Material source)
        {
            shader = source.shader;
            queue = source.queue;
            ids = source.ids;
            values = source.values;
            keywords = source.keywords;
            disabledPasses = source.disabledPasses;
        }

        private bool Has(int id) => Array.IndexOf(ids, id) >= 0;

        private object Get(int id)
        {
            int index = Array.IndexOf(ids, id);
            return index >= 0 ? values[index] : null;
        }

        private void Set(int id, object value)
        {
            int index = Array.IndexOf(ids, id);
            if (index < 0)
            {
                ids = Append(ids, id);
                values = Append(values, value);
                return;
            }
            var replaced = (object[])values.Clone();
            replaced[index] = value;
            values = replaced;
        }

        private static T[] Append<T>(T[] array, T item)
        {
            var grown = new T[array.Length + 1];
            array.CopyTo(grown, 0);
            grown[array.Length] = item;
            return grown;
        }
    }
}
