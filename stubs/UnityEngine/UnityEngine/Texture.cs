// Stand-in for the Unity engine (UnityEngine.CoreModule): textures keep their size, settings and pixels.
namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        private int widthValue, heightValue;
        // Row by row from the bottom-left pixel, as Unity numbers pixels.
        private Color[] pixelData;

        public virtual int width
        {
            get => widthValue;
            set => Resize(value, heightValue);
        }

        public virtual int height
        {
            get => heightValue;
            set => Resize(widthValue, value);
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>The pixels, made blank (all zero) the first time they are needed.</summary>
        internal Color[] Pixels
        {
            get
            {
                if (pixelData == null || pixelData.Length != widthValue * heightValue) pixelData = new Color[widthValue * heightValue];
                return pixelData;
            }
            set => pixelData = value;
        }

        internal void Resize(int newWidth, int newHeight)
        {
            if (newWidth == widthValue && newHeight == heightValue) return;
            widthValue = Mathf.Max(0, newWidth);
            heightValue = Mathf.Max(0, newHeight);
            pixelData = null;
        }

        /// <summary>Copies the overlapping pixels of another texture, scaled to this size.</summary>
        internal void CopyScaled(Texture source)
        {
            Color[] from = source.Pixels, to = Pixels;
            if (source.width == 0 || source.height == 0) return;
            for (int y = 0; y < heightValue; y++)
            {
                int sy = y * source.height / Mathf.Max(1, heightValue);
                for (int x = 0; x < widthValue; x++)
                    to[y * widthValue + x] = from[sy * source.width + x * source.width / Mathf.Max(1, widthValue)];
            }
        }
    }
}
