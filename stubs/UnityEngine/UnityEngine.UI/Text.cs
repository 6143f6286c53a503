// Stand-in for the Unity engine (UnityEngine.UI): Text, a string laid out by TextGenerator (fixed metrics) into its rect; preferred sizes are measured the same way.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField]
        protected string m_Text = string.Empty;

        /// <summary>Set while the mesh is generated, so a font texture change does not mark the text dirty again.</summary>
        protected bool m_DisableFontTextureRebuiltCallback;

        private Font fontValue;
        private int fontSizeValue = 14;
        private FontStyle fontStyleValue = FontStyle.Normal;
        private TextAnchor alignmentValue = TextAnchor.UpperLeft;
        private float lineSpacingValue = 1f;
        private bool richTextValue = true;
        private bool bestFitValue;
        private int minSizeValue = 10;
        private int maxSizeValue = 40;
        private HorizontalWrapMode horizontalOverflowValue = HorizontalWrapMode.Wrap;
        private VerticalWrapMode verticalOverflowValue = VerticalWrapMode.Truncate;
        private TextGenerator generator;
        private TextGenerator layoutGenerator;

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value)
                {
                    return;
                }
                m_Text = value;
                // Only the vertices are marked dirty. Unity's Text also marks the layout dirty
                // when the text changes, so layout here does not ask again for the preferred
                // sizes.
                SetVerticesDirty();
            }
        }

        public Font font
        {
            get => fontValue;
            set => Change(ref fontValue, value);
        }

        public int fontSize
        {
            get => fontSizeValue;
            set => Change(ref fontSizeValue, value);
        }

        public FontStyle fontStyle
        {
            get => fontStyleValue;
            set => Change(ref fontStyleValue, value);
        }

        public TextAnchor alignment
        {
            get => alignmentValue;
            set => Change(ref alignmentValue, value);
        }

        public float lineSpacing
        {
            get => lineSpacingValue;
            set => Change(ref lineSpacingValue, value);
        }

        public bool supportRichText
        {
            get => richTextValue;
            set => Change(ref richTextValue, value);
        }

        public bool resizeTextForBestFit
        {
            get => bestFitValue;
            set => Change(ref bestFitValue, value);
        }

        public int resizeTextMinSize
        {
            get => minSizeValue;
            set => Change(ref minSizeValue, value);
        }

        public int resizeTextMaxSize
        {
            get => maxSizeValue;
            set => Change(ref maxSizeValue, value);
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get => horizontalOverflowValue;
            set => Change(ref horizontalOverflowValue, value);
        }

        public VerticalWrapMode verticalOverflow
        {
            get => verticalOverflowValue;
            set => Change(ref verticalOverflowValue, value);
        }

        private void Change<T>(ref T field, T value)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            SetAllDirty();
        }

        /// <summary>The generator of the last mesh build.</summary>
        public TextGenerator cachedTextGenerator => generator ??= new TextGenerator();

        /// <summary>The generator the preferred sizes are measured with.</summary>
        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator ??= new TextGenerator();

        /// <summary>Screen pixels per unit: the canvas's scale factor.</summary>
        public float pixelsPerUnit
        {
            get
            {
                // This is always the canvas's scale factor, or 1 when there is no canvas. For a
                // font that is not dynamic, Unity instead returns the font's size divided by
                // fontSize.
                var c = canvas;
                return (object)c != null ? c.scaleFactor : 1f;
            }
        }

        public override Texture mainTexture => (object)fontValue != null && fontValue ? fontValue.Texture : base.mainTexture;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            var rt = rectTransform;
            return new TextGenerationSettings
            {
                generationExtents = extents,
                font = fontValue,
                fontSize = fontSizeValue,
                color = color,
                lineSpacing = lineSpacingValue,
                richText = richTextValue,
                scaleFactor = pixelsPerUnit,
                fontStyle = fontStyleValue,
                textAnchor = alignmentValue,
                resizeTextForBestFit = bestFitValue,
                resizeTextMinSize = minSizeValue,
                resizeTextMaxSize = maxSizeValue,
                verticalOverflow = verticalOverflowValue,
                horizontalOverflow = horizontalOverflowValue,
                pivot = (object)rt != null ? rt.pivot : new Vector2(0.5f, 0.5f),
            };
        }

        /// <summary>Lays the text out in the rect and adds a quad per visible glyph, in units.</summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            if ((object)fontValue == null || !fontValue)
            {
                toFill.Clear();
                return;
            }
            m_DisableFontTextureRebuiltCallback = true;
            try
            {
                cachedTextGenerator.PopulateWithErrors(text, GetGenerationSettings(rectTransform.rect.size), gameObject);
                toFill.Clear();
                var verts = cachedTextGenerator.verts;
                var unitsPerPixel = 1f / pixelsPerUnit;
                var quad = new UIVertex[4];
                for (var i = 0; i + 3 < verts.Count; i += 4)
                {
                    for (var j = 0; j < 4; j++)
                    {
                        quad[j] = verts[i + j];
                        // Positions are only scaled. Unity also shifts every quad by the rounding
                        // of the first vertex, so glyphs land on whole pixels.
                        quad[j].position *= unitsPerPixel;
                    }
                    toFill.AddUIVertexQuad(quad);
                }
            }
            finally
            {
                m_DisableFontTextureRebuiltCallback = false;
            }
        }

        /// <summary>The width of the widest line, unwrapped, in units.</summary>
        public virtual float preferredWidth
        {
            get
            {
                if ((object)fontValue == null || !fontValue)
                {
                    return 0f;
                }
                return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
            }
        }

        /// <summary>The height of the lines wrapped at the rect's width, in units.</summary>
        public virtual float preferredHeight
        {
            get
            {
                if ((object)fontValue == null || !fontValue)
                {
                    return 0f;
                }
                var settings = GetGenerationSettings(new Vector2(GetPixelAdjustedRect().size.x, 0f));
                return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, settings) / pixelsPerUnit;
            }
        }
    }
}
