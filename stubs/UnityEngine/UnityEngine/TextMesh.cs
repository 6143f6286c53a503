// Stand-in for the Unity engine (UnityEngine.TextRenderingModule): 3-D text keeps what is set; nothing is drawn.
namespace UnityEngine
{
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    /// <summary>
    /// Text in the world. Its MeshRenderer's bounds come from a fixed advance per character: one
    /// line is characterSize * fontSize / 10 units tall, a character half that wide (wide
    /// scripts a full line height).
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        internal Bounds LocalTextBounds()
        {
            float line = characterSize * (fontSize > 0 ? fontSize : 13) / 10f;
            string[] lines = (text ?? string.Empty).Split('\n');
            float width = 0f;
            foreach (string row in lines)
            {
                float advance = 0f;
                foreach (char c in row) advance += c >= 0x1100 ? line : line * 0.5f;
                width = Mathf.Max(width, advance);
            }
            float height = line * lines.Length;
            string place = anchor.ToString();
            float top = place.StartsWith("Upper") ? 0f : place.StartsWith("Middle") ? height * 0.5f : height;
            float left = place.EndsWith("Left") ? 0f : place.EndsWith("Center") ? -width * 0.5f : -width;
            return new Bounds(new Vector3(left + width * 0.5f, top - height * 0.5f, 0f), new Vector3(width, height, 0f));
        }
    }
}
