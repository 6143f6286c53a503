// Stand-in for the Unity engine (UnityEngine.TextRenderingModule): TextGenerator lays text out with fixed metrics: each character advances half the pixel size (wide CJK characters the full size), a line is 1.2 sizes times lineSpacing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1,
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1,
    }

    /// <summary>What a TextGenerator needs: sizes in points, scaleFactor pixels per point, extents in points.</summary>
    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    /// <summary>
    /// Only position, colour and the first UV set are kept here, while Unity's UIVertex also
    /// carries a normal, a tangent and further UV sets.
    /// </summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    /// <summary>
    /// Only the start index is kept here, while Unity's UILineInfo also gives each line's height,
    /// top and leading.
    /// </summary>
    public struct UILineInfo
    {
        public int startCharIdx;
    }

    /// <summary>
    /// Lays a string out in pixels (points times scaleFactor) inside the extents, wrapping at the width
    /// when asked, and gives the lines, the characters and four vertices per visible glyph, placed
    /// relative to the pivot of the extents. Rich-text tags take no room and are not counted as
    /// visible; character and line indices are those of the string given.
    /// </summary>
    public sealed class TextGenerator : IDisposable
    {
        /// <summary>
        /// Unity measures each glyph from the font, but these advances ignore the font entirely, so
        /// no font metric or kerning ever changes a width.
        /// </summary>
        internal const float AdvancePerSize = 0.5f;
        internal const float WideAdvancePerSize = 1f;
        internal const float LineHeightPerSize = 1.2f;
        /// <summary>
        /// A fixed fifth of the pixel size sits under the baseline, while Unity takes ascent and
        /// descent from the font itself.
        /// </summary>
        internal const float Descent = 0.2f;

        /// <summary>
        /// A quad tag takes no room here because all matched tags are zero-width, whereas Unity
        /// leaves space in the line for the quad it stands for.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Tag =
            new System.Text.RegularExpressions.Regex("</?(b|i|size|color|material)(=[^>]*)?>|<quad[^>]*>");

        private readonly List<UIVertex> vertsList = new List<UIVertex>();
        private readonly List<UICharInfo> charsList = new List<UICharInfo>();
        private readonly List<UILineInfo> linesList = new List<UILineInfo>();

        public TextGenerator()
        {
        }

        public IList<UIVertex> verts => vertsList;

        public IList<UICharInfo> characters => charsList;

        public IList<UILineInfo> lines => linesList;

        public int vertexCount => vertsList.Count;

        public int characterCount => charsList.Count;

        /// <summary>The characters (tags left out) on the lines that fit in the extents.</summary>
        public int characterCountVisible { get; private set; }

        public int lineCount => linesList.Count;

        /// <summary>The pixel size used; with best fit, the largest that fits.</summary>
        public int fontSizeUsedForBestFit { get; private set; }

        /// <summary>
        /// This frees nothing, unlike Unity, whose Dispose releases the generator's native memory.
        /// </summary>
        public void Dispose()
        {
        }

        public bool Populate(string str, TextGenerationSettings settings) => PopulateWithErrors(str, settings, null);

        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context)
        {
            vertsList.Clear();
            charsList.Clear();
            linesList.Clear();
            characterCountVisible = 0;
            if ((object)settings.font == null || !settings.font)
            {
                if ((object)context != null)
                {
                    Debug.LogWarning("Font not set for the text on " + context.name + ".", context);
                }
                return false;
            }
            var text = new Layout(str, settings.richText);
            var scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            var width = settings.generationExtents.x * scale;
            var height = settings.generationExtents.y * scale;
            var size = PixelSize(settings.fontSize, scale);
            if (settings.resizeTextForBestFit)
            {
                var low = PixelSize(settings.resizeTextMinSize, scale);
                var high = Math.Max(low, PixelSize(settings.resizeTextMaxSize, scale));
                size = low;
                for (var candidate = high; candidate > low; candidate--)
                {
                    if (text.Fits(candidate, settings, width, height))
                    {
                        size = candidate;
                        break;
                    }
                }
            }
            fontSizeUsedForBestFit = size;
            Build(text, size, settings, width, height);
            return true;
        }

        /// <summary>The width of the widest line, in pixels.</summary>
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            var scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            var widest = 0f;
            foreach (var line in new Layout(str, settings.richText).Lines(PixelSize(settings.fontSize, scale), settings, settings.generationExtents.x * scale))
            {
                widest = Mathf.Max(widest, line.width);
            }
            return widest;
        }

        /// <summary>The height of all lines, wrapped at the extents' width, in pixels.</summary>
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            var scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            var size = PixelSize(settings.fontSize, scale);
            var count = new Layout(str, settings.richText).Lines(size, settings, settings.generationExtents.x * scale).Count;
            return count * LineHeight(size, settings.lineSpacing);
        }

        // ---- metrics ----

        /// <summary>How far one character moves the pen at a pixel size.</summary>
        internal static float Advance(char c, float size)
        {
            if (char.IsControl(c))
            {
                return 0f;
            }
            return (IsWide(c) ? WideAdvancePerSize : AdvancePerSize) * size;
        }

        /// <summary>Hangul, kana, CJK ideographs and full-width forms take a full square.</summary>
        internal static bool IsWide(char c) =>
            (c >= '\u1100' && c <= '\u115F') || (c >= '\u2E80' && c <= '\uA4CF') || (c >= '\uAC00' && c <= '\uD7A3') ||
            (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFE30' && c <= '\uFE4F') || (c >= '\uFF00' && c <= '\uFF60') ||
            (c >= '\uFFE0' && c <= '\uFFE6');

        private static int PixelSize(int points, float scale) => Math.Max(1, Mathf.FloorToInt(points * scale));

        private static float LineHeight(int size, float lineSpacing) => size * LineHeightPerSize * lineSpacing;

        // ---- layout ----

        private struct Line
        {
            public int start;
            public int end;
            public float width;
        }

        /// <summary>A string with its rich-text tags marked; tags take no room and never end a line.</summary>
        private sealed class Layout
        {
            public readonly string Text;
            private readonly bool[] tag;

            public Layout(string text, bool richText)
            {
                Text = text ?? string.Empty;
                tag = new bool[Text.Length];
                if (richText && Text.IndexOf('<') >= 0)
                {
                    foreach (System.Text.RegularExpressions.Match match in Tag.Matches(Text))
                    {
                        for (var i = match.Index; i < match.Index + match.Length; i++)
                        {
                            tag[i] = true;
                        }
                    }
                }
            }

            public bool IsTag(int i) => tag[i];

            public float Advance(int i, int size) => tag[i] ? 0f : TextGenerator.Advance(Text[i], size);

            private bool BreaksAfter(int i)
            {
                if (tag[i])
                {
                    return false;
                }
                var c = Text[i];
                if (c == ' ' || c == '\t' || IsWide(c))
                {
                    return true;
                }
                var next = i + 1;
                while (next < Text.Length && tag[next])
                {
                    next++;
                }
                return next < Text.Length && IsWide(Text[next]);
            }

            /// <summary>The width of [start, end) without the spaces (and tags) at its end.</summary>
            public float Measure(int start, int end, int size)
            {
                while (end > start && (tag[end - 1] || char.IsWhiteSpace(Text[end - 1])))
                {
                    end--;
                }
                var width = 0f;
                for (var i = start; i < end; i++)
                {
                    width += Advance(i, size);
                }
                return width;
            }

            /// <summary>Splits at new lines, and at the width (pixels) when wrapping: after spaces and around wide characters, else inside a word.</summary>
            public List<Line> Lines(int size, TextGenerationSettings settings, float width)
            {
                var lines = new List<Line>();
                var wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f;
                var start = 0;
                var x = 0f;
                var lastBreak = -1;
                for (var i = 0; i < Text.Length; i++)
                {
                    var c = Text[i];
                    if (c == '\n' && !tag[i])
                    {
                        lines.Add(new Line { start = start, end = i + 1, width = Measure(start, i, size) });
                        start = i + 1;
                        x = 0f;
                        lastBreak = -1;
                        continue;
                    }
                    var advance = Advance(i, size);
                    if (wrap && advance > 0f && c != ' ' && x + advance > width + 0.001f && x > 0f)
                    {
                        var cut = lastBreak >= start ? lastBreak + 1 : i;
                        lines.Add(new Line { start = start, end = cut, width = Measure(start, cut, size) });
                        start = cut;
                        x = Measure(start, i, size);
                        lastBreak = -1;
                    }
                    x += advance;
                    if (BreaksAfter(i))
                    {
                        lastBreak = i;
                    }
                }
                lines.Add(new Line { start = start, end = Text.Length, width = Measure(start, Text.Length, size) });
                return lines;
            }

            public bool Fits(int size, TextGenerationSettings settings, float width, float height)
            {
                var lines = Lines(size, settings, width);
                if (height > 0f && lines.Count * LineHeight(size, settings.lineSpacing) > height + 0.001f)
                {
                    return false;
                }
                if (width > 0f)
                {
                    foreach (var line in lines)
                    {
                        if (line.width > width + 0.001f)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>Places the lines by the anchor in the extents (whose pivot is the origin), and each glyph along its line.</summary>
        private void Build(Layout text, int size, TextGenerationSettings settings, float width, float height)
        {
            var lines = text.Lines(size, settings, width);
            var lineHeight = LineHeight(size, settings.lineSpacing);
            var visibleLines = lines.Count;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate && height > 0f)
            {
                visibleLines = Math.Min(lines.Count, Mathf.FloorToInt((height + 0.001f) / lineHeight));
            }
            var anchor = (int)settings.textAnchor;
            var column = anchor % 3;
            var row = anchor / 3;
            var left = -settings.pivot.x * width;
            var top = (1f - settings.pivot.y) * height;
            var blockHeight = visibleLines * lineHeight;
            var blockTop = row == 0 ? top : row == 1 ? top - (height - blockHeight) * 0.5f : top - height + blockHeight;
            var color = (Color32)settings.color;
            for (var l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                var lineTop = blockTop - l * lineHeight;
                var x = column == 0 ? left : column == 1 ? left + (width - line.width) * 0.5f : left + width - line.width;
                var baseline = lineTop - lineHeight + (lineHeight - size) * 0.5f + size * Descent;
                var visible = l < visibleLines;
                linesList.Add(new UILineInfo { startCharIdx = line.start });
                for (var i = line.start; i < line.end; i++)
                {
                    var c = text.Text[i];
                    var advance = text.Advance(i, size);
                    charsList.Add(new UICharInfo { cursorPos = new Vector2(x, baseline), charWidth = advance });
                    if (!visible || text.IsTag(i))
                    {
                        continue;
                    }
                    characterCountVisible++;
                    if (!char.IsWhiteSpace(c) && !char.IsControl(c))
                    {
                        var glyph = settings.font.Glyph(c, size, settings.fontStyle);
                        AddQuad(new Rect(x, baseline + glyph.minY, advance, glyph.maxY - glyph.minY), glyph, color);
                    }
                    x += advance;
                }
            }
        }

        /// <summary>Top left, top right, bottom right, bottom left.</summary>
        private void AddQuad(Rect quad, CharacterInfo glyph, Color32 color)
        {
            vertsList.Add(new UIVertex { position = new Vector3(quad.xMin, quad.yMax, 0f), color = color, uv0 = glyph.uvTopLeft });
            vertsList.Add(new UIVertex { position = new Vector3(quad.xMax, quad.yMax, 0f), color = color, uv0 = glyph.uvTopRight });
            vertsList.Add(new UIVertex { position = new Vector3(quad.xMax, quad.yMin, 0f), color = color, uv0 = glyph.uvBottomRight });
            vertsList.Add(new UIVertex { position = new Vector3(quad.xMin, quad.yMin, 0f), color = color, uv0 = glyph.uvBottomLeft });
        }
    }
}
