/*
 * A Unity UI Text that keeps the authored string in m_Text but swaps in the
 * GameLocalization.TranslateUi result while its mesh is built or its preferred size is measured,
 * then restores the authored string. RenderedText caches the translation per source string and
 * language. It can also break a leading bracketed tag onto its own line when the first line is too
 * wide for the rect. With a positive horizontal inset, wrapping on and best fit off, the mesh is
 * built against a narrower width and the glyph quads are shifted by this class. Enabling
 * subscribes to language changes and the pre-render canvas callback, which switch between the
 * Japanese font and the authored font.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    /// <summary>
    /// Text that translates its original authored string while its normal
    /// mesh is generated.
    /// </summary>
    public sealed class LocalizedUiText : Text
    {
        string sourceCache;
        string renderedCache;
        /// <summary>
        /// Reset to this -1 value by InvalidateLanguage so that the next RenderedText read
        /// retranslates.
        /// </summary>
        GameLanguage languageCache = (GameLanguage)(-1);
        /// <summary>
        /// The last non-Japanese font assigned, which EnsureFont restores when the Japanese font is
        /// not wanted.
        /// </summary>
        Font sourceFont;
        /// <summary>
        /// True while m_Text temporarily holds the rendered string, so nested measurement calls use
        /// it directly instead of swapping again.
        /// </summary>
        bool presenting;
        float horizontalGeometryInset;
        readonly UIVertex[] guardedQuad = new UIVertex[4];
        bool separateBracketedHeaderWhenWide;
        /// <summary>
        /// headerCache and the header font, size, style, width, pixels-per-unit and rich-text
        /// fields are the inputs of the last width measurement. headerLayoutSource and
        /// headerLayoutRendered are the last input and output of LayoutBracketedHeader.
        /// </summary>
        string headerCache;
        string headerLayoutSource;
        string headerLayoutRendered;
        Font headerFont;
        int headerFontSize;
        FontStyle headerFontStyle;
        float headerWidth;
        float headerPixelsPerUnit;
        bool headerRichText;
        bool headerSeparated;

        public float HorizontalGeometryInset
        {
            get => horizontalGeometryInset;
            set
            {
                // Examples: 20 becomes 16, -3 becomes 0, and NaN or infinity becomes 0. An
                // unchanged value returns early, so the graphic is not marked dirty.
                float clamped = float.IsNaN(value) || float.IsInfinity(value)
                    ? 0f
                    : Mathf.Clamp(value, 0f, 16f);
                if (horizontalGeometryInset == clamped) return;
                horizontalGeometryInset = clamped;
                SetAllDirty();
            }
        }

        bool GuardedWrap => horizontalGeometryInset > 0f &&
            horizontalOverflow == HorizontalWrapMode.Wrap && !resizeTextForBestFit;

        public TextGenerationSettings GuardedGenerationSettings(Vector2 extents)
        {
            // Example: a width of 200 with an inset of 6 wraps at 188. The floor of 1 keeps a tiny
            // rect from giving a zero or negative width.
            if (GuardedWrap) extents.x = Mathf.Max(1f, extents.x - 2f * horizontalGeometryInset);
            return GetGenerationSettings(extents);
        }

        public bool SeparateBracketedHeaderWhenWide
        {
            get => separateBracketedHeaderWhenWide;
            set
            {
                if (separateBracketedHeaderWhenWide == value) return;
                separateBracketedHeaderWhenWide = value;
                // Clearing the cached source makes the next layout call rebuild its output instead
                // of reusing a result from before the toggle.
                headerLayoutSource = null;
                SetAllDirty();
            }
        }

        /// <summary>
        /// Counters and the last mesh inputs, kept for inspection; nothing in this class reads
        /// them.
        /// </summary>
        public int DevelopmentHeaderMeasurementCount { get; private set; }
        public bool DevelopmentHeaderSeparated =>
            separateBracketedHeaderWhenWide && headerSeparated;
        public int DevelopmentMeshFrame { get; private set; }
        public string DevelopmentMeshCanonical { get; private set; }
        public string DevelopmentMeshRendered { get; private set; }
        public float DevelopmentMeshInset { get; private set; }
        public int DevelopmentMeshHelperVerticesAfterPopulate { get; private set; }
        public bool DevelopmentMeshLegacyClearBeforePopulate { get; private set; }
        public bool DevelopmentFontTextureCallbackDisabled => m_DisableFontTextureRebuiltCallback;

        public bool AlwaysUseCjkFont { get; set; }

        /// <summary>
        /// Works on any Text. Best fit runs between minimum and maximum, with 4 units of side
        /// padding, the given bottom inset and 2 at the top. Best fit also turns off the guarded
        /// wrap and header separation of a LocalizedUiText.
        /// </summary>
        public static void ConfigureCompactButtonLabel(Text label, int minimum, int maximum,
            float bottomInset = 4f)
        {
            label.font = AscentUiFonts.Body;
            label.fontSize = maximum;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = minimum;
            label.resizeTextMaxSize = maximum;
            label.rectTransform.offsetMin = new Vector2(4f, bottomInset);
            label.rectTransform.offsetMax = new Vector2(-4f, -2f);
        }

        public string RenderedText
        {
            get
            {
                // Retranslates only when the authored string or the current language differs from
                // the cached one.
                if (sourceCache != m_Text || languageCache != GameLocalization.Current)
                {
                    sourceCache = m_Text;
                    languageCache = GameLocalization.Current;
                    renderedCache = GameLocalization.TranslateUi(m_Text);
                }
                // A null translation becomes empty. Header separation is skipped under best fit.
                string source = renderedCache ?? string.Empty;
                return separateBracketedHeaderWhenWide && !resizeTextForBestFit
                    ? LayoutBracketedHeader(source) : source;
            }
        }

        private string LayoutBracketedHeader(string rendered)
        {
            float width = rectTransform.rect.width;
            float pixels = pixelsPerUnit;
            bool inputsChanged = headerFont != font || headerFontSize != fontSize ||
                headerFontStyle != fontStyle || headerWidth != width ||
                headerPixelsPerUnit != pixels || headerRichText != supportRichText;
            // Nothing that affects the measurement changed and the text is the same, so the cached
            // layout is reused.
            if (!inputsChanged && headerLayoutSource == rendered) return headerLayoutRendered;

            // Example: "[Tip] Press jump\nmore" gives header 16 and closing 5. Without a leading
            // "[" or a "] ", closing is 0 and the text is returned unchanged.
            int header = rendered.IndexOf('\n');
            System.StringComparison ordinal = System.StringComparison.Ordinal;
            int closing = rendered.StartsWith("[", ordinal)
                ? rendered.IndexOf("] ", ordinal) + 1 : 0;
            // These early returns do not update the layout cache.
            if (width <= 0f || pixels <= 0f || font == null || header < 0 || closing <= 0 || closing >= header)
                return rendered;

            // Only the first line is measured. It is measured again only when the inputs or that
            // line change, so edits to later lines reuse the last decision.
            string candidate = rendered.Substring(0, header);
            if (inputsChanged || headerCache != candidate)
            {
                var settings = GetGenerationSettings(Vector2.zero);
                // Overflow gives the single-line width. Dividing by pixelsPerUnit converts it to
                // rect units before comparing with the rect width.
                settings.horizontalOverflow = HorizontalWrapMode.Overflow;
                using (var generator = new TextGenerator())
                {
                    headerSeparated = generator.GetPreferredWidth(candidate, settings) / pixels > width;
                    headerCache = candidate;
                    headerFont = font;
                    headerFontSize = fontSize;
                    headerFontStyle = fontStyle;
                    headerWidth = width;
                    headerPixelsPerUnit = pixels;
                    headerRichText = supportRichText;
                    DevelopmentHeaderMeasurementCount += 1;
                }
            }

            headerLayoutSource = rendered;
            // Separation replaces the space after "]" with a newline, so the example becomes
            // "[Tip]\nPress jump\nmore".
            headerLayoutRendered = headerSeparated
                ? rendered.Substring(0, closing) + "\n" + rendered.Substring(closing + 1)
                : rendered;
            return headerLayoutRendered;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            GameLocalization.Changed += InvalidateLanguage;
            Canvas.preWillRenderCanvases += EnsureFont;
            // Catches a language change that happened while the component was disabled.
            InvalidateLanguage();
        }

        protected override void OnDisable()
        {
            GameLocalization.Changed -= InvalidateLanguage;
            Canvas.preWillRenderCanvases -= EnsureFont;
            base.OnDisable();
        }

        void InvalidateLanguage()
        {
            languageCache = (GameLanguage)(-1);
            EnsureFont();
            SetAllDirty();
        }

        void EnsureFont()
        {
            // Assigning font marks the graphic dirty, so this waits until no canvas rebuild is
            // running. The preWillRenderCanvases subscription gives another chance before
            // rendering.
            if (CanvasUpdateRegistry.IsRebuildingGraphics() ||
                CanvasUpdateRegistry.IsRebuildingLayout()) return;
            Font japanese = AscentUiFonts.Japanese;
            // If the component starts with the Japanese font, sourceFont stays null. In that case
            // a non-Japanese language leaves the font unchanged.
            if (font != japanese)
                sourceFont = font;
            Font desired = AlwaysUseCjkFont || GameLocalization.Current == GameLanguage.Japanese
                ? japanese : sourceFont;
            if (desired != null && font != desired) font = desired;
        }

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            // The finally block restores the authored string even if generation throws, so m_Text
            // never keeps the translation.
            var original = m_Text;
            var rendered = RenderedText;
            try
            {
                presenting = true;
                m_Text = rendered;
                if (GuardedWrap) PopulateGuardedMesh(helper, rendered);
                else base.OnPopulateMesh(helper);
            }
            finally
            {
                m_Text = original;
                presenting = false;
            }
            DevelopmentMeshFrame = Time.frameCount;
            DevelopmentMeshCanonical = original;
            DevelopmentMeshRendered = rendered;
            DevelopmentMeshInset = horizontalGeometryInset;
        }

        private void PopulateGuardedMesh(VertexHelper helper, string rendered)
        {
            if (font == null)
            {
                helper.Clear();
                return;
            }

            bool legacyClear = false;
            // The early clear happens only under ManualPlayReview with the command-line flag.
            // Otherwise the helper is cleared after PopulateWithErrors, and its vertex count at
            // that moment is recorded.
            if (DevelopmentStorageScope.ManualPlayReview)
            {
                string[] arguments = System.Environment.GetCommandLineArgs();
                legacyClear = System.Array.IndexOf(
                    arguments, "-ascentLegacyGuardedMeshClearBeforePopulate") >= 0;
            }
            if (legacyClear) helper.Clear();
            // Suppresses the font-texture-rebuilt callback while this population may rebuild the
            // font texture. It is always reset in the finally block.
            m_DisableFontTextureRebuiltCallback = true;
            try
            {
                var settings = GuardedGenerationSettings(rectTransform.rect.size);
                cachedTextGenerator.PopulateWithErrors(rendered, settings, gameObject);
                DevelopmentMeshHelperVerticesAfterPopulate = helper.currentVertCount;
                DevelopmentMeshLegacyClearBeforePopulate = legacyClear;
                if (!legacyClear) helper.Clear();
                var verts = cachedTextGenerator.verts;
                int vertexCount = verts.Count;
                if (vertexCount == 0) return;

                float unitsPerPixel = 1f / pixelsPerUnit;
                Vector3 offset = new Vector3(
                    horizontalGeometryInset * (1f - 2f * rectTransform.pivot.x), 0f, 0f);
                Vector2 firstPosition = verts[0].position * unitsPerPixel + offset;
                // The pixel snap is computed from the first vertex only and applied to every
                // vertex, so the whole text moves by one vector.
                Vector2 pixelAdjust = PixelAdjustPoint(firstPosition) - firstPosition;
                for (int i = 0; i < vertexCount; ++i)
                {
                    // i & 3 is the vertex's place in its four-vertex glyph quad. A quad is added
                    // once its fourth vertex is filled, so a trailing partial group is dropped.
                    int quad = i & 3;
                    guardedQuad[quad] = verts[i];
                    guardedQuad[quad].position = verts[i].position * unitsPerPixel + offset +
                        new Vector3(pixelAdjust.x, pixelAdjust.y, 0f);
                    if (quad == 3) helper.AddUIVertexQuad(guardedQuad);
                }
            }
            finally
            {
                m_DisableFontTextureRebuiltCallback = false;
            }
        }

        public override float preferredWidth
        {
            get
            {
                // While presenting, m_Text already holds the rendered string.
                if (presenting) return base.preferredWidth;
                // Picks the font first so measurements match the font the mesh will use.
                EnsureFont();
                var original = m_Text;
                var rendered = RenderedText;
                try
                {
                    presenting = true;
                    m_Text = rendered;
                    return base.preferredWidth;
                }
                finally
                {
                    m_Text = original;
                    presenting = false;
                }
            }
        }

        public override float preferredHeight
        {
            get
            {
                if (presenting) return base.preferredHeight;
                EnsureFont();
                var original = m_Text;
                var rendered = RenderedText;
                try
                {
                    presenting = true;
                    m_Text = rendered;
                    // Width is not narrowed. Height wraps at the narrowed width, like the guarded
                    // mesh, so with a 200-unit rect and an inset of 6 lines break at 188. The
                    // result is converted to rect units.
                    if (!GuardedWrap) return base.preferredHeight;
                    var settings = GuardedGenerationSettings(new Vector2(
                        GetPixelAdjustedRect().size.x, 0f));
                    return cachedTextGeneratorForLayout.GetPreferredHeight(rendered, settings) / pixelsPerUnit;
                }
                finally
                {
                    m_Text = original;
                    presenting = false;
                }
            }
        }
    }
}
