// Stand-in for the Unity engine (UnityEngine.TextRenderingModule): Font, a dynamic font with fixed glyph metrics (see TextGenerator); no glyphs are rasterized.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    /// <summary>Metrics and texture coordinates of one glyph requested into a font's texture.</summary>
    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    /// <summary>
    /// A dynamic font: it has a glyph for every printable character. Glyphs requested with
    /// RequestCharactersInTexture get a cell of the font texture and can be read with GetCharacterInfo.
    /// </summary>
    public sealed class Font : Object
    {
        private const int TextureSize = 1024;
        private const int CellSize = 64;

        /// <summary>The size used when a request gives none.</summary>
        private const int DefaultSize = 16;

        private readonly Dictionary<(char, int, FontStyle), CharacterInfo> resident = new Dictionary<(char, int, FontStyle), CharacterInfo>();
        private Material materialValue;
        private Texture2D texture;

        public Font()
        {
        }

        internal Texture2D Texture => texture ??= new Texture2D(TextureSize, TextureSize);

        public Material material
        {
            get
            {
                if ((object)materialValue == null)
                {
                    materialValue = new Material(Shader.Find("UI/Default")) { name = name + " Material" };
                    materialValue.SetTexture("_MainTex", Texture);
                }
                return materialValue;
            }
            set => materialValue = value;
        }

        public bool HasCharacter(char c) => !char.IsControl(c);

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (characters == null)
            {
                return;
            }
            if (size <= 0)
            {
                size = DefaultSize;
            }
            foreach (var c in characters)
            {
                if (HasCharacter(c))
                {
                    Glyph(c, size, style);
                }
            }
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal) =>
            resident.TryGetValue((ch, size <= 0 ? DefaultSize : size, style), out info);

        /// <summary>The glyph's metrics at that size, and its cell in the texture (cells are handed out in request order).</summary>
        private static CharacterInfo MakeInfo(char c, int size, int cell)
        {
            var advance = Mathf.RoundToInt(TextGenerator.Advance(c, size));
            var perRow = TextureSize / CellSize;
            var u0 = (cell % perRow) * CellSize / (float)TextureSize;
            var v0 = (cell / perRow % perRow) * CellSize / (float)TextureSize;
            var u1 = u0 + Mathf.Min(advance, CellSize) / (float)TextureSize;
            var v1 = v0 + Mathf.Min(size, CellSize) / (float)TextureSize;
            return new CharacterInfo
            {
                advance = advance,
                minX = 0,
                maxX = advance,
                minY = -Mathf.RoundToInt(size * TextGenerator.Descent),
                maxY = Mathf.RoundToInt(size * (1f - TextGenerator.Descent)),
                uvBottomLeft = new Vector2(u0, v0),
                uvBottomRight = new Vector2(u1, v0),
                uvTopLeft = new Vector2(u0, v1),
                uvTopRight = new Vector2(u1, v1),
            };
        }

        /// <summary>The glyph at a pixel size, requested into the texture when it is not there yet.</summary>
        internal CharacterInfo Glyph(char c, int size, FontStyle style)
        {
            if (!resident.TryGetValue((c, size, style), out var info))
            {
                info = MakeInfo(c, size, resident.Count);
                resident.Add((c, size, style), info);
            }
            return info;
        }
    }
}
