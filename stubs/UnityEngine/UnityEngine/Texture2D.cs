// Stand-in for the Unity engine (UnityEngine.CoreModule): a texture keeps its pixels; reading the screen gives a blank image.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    /// <summary>
    /// Pixels are kept as colours rounded to 8 bits a channel when set; RGB24 keeps no alpha (it
    /// reads as 1) and Alpha8 keeps only alpha.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // mipChain and linear are not stored, so there is only one level and the raw data
            // holds no mipmaps, unlike a Unity texture made with a mip chain.
            format = textureFormat;
            Resize(width, height);
            name = string.Empty;
        }

        internal TextureFormat format { get; private set; }

        /// <summary>A 4x4 opaque white texture, the same one each time.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.Pixels.Length; i++) white.Pixels[i] = Color.white;
                }
                return white;
            }
        }

        public Color GetPixel(int x, int y)
        {
            if (width == 0 || height == 0) return default(Color);
            x = Wrap(x, width);
            y = Wrap(y, height);
            return Pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels[y * width + x] = Stored(color);
        }

        public Color32[] GetPixels32()
        {
            Color[] pixels = Pixels;
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        /// <summary>The pixels in the texture's own byte layout, viewed as T.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            // This builds a copy, so writes to the returned array leave the texture unchanged,
            // unlike Unity, whose array is a view into the texture's own memory.
            byte[] bytes = RawBytes();
            T[] items = MemoryMarshal.Cast<byte, T>(bytes).ToArray();
            return new NativeArray<T>(items, Allocator.Temp);
        }

        /// <summary>Nothing to upload headless.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>
        /// Copies a block of the active render texture into this texture. With no active render
        /// texture the source is the screen, which shows nothing headless: opaque black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture active = RenderTexture.active;
            int sourceWidth = active != null ? active.width : Screen.width;
            int sourceHeight = active != null ? active.height : Screen.height;
            Color[] from = active != null ? active.Pixels : null;
            int left = Mathf.RoundToInt(source.x), bottom = Mathf.RoundToInt(source.y);
            int columns = Mathf.RoundToInt(source.width), rows = Mathf.RoundToInt(source.height);
            for (int row = 0; row < rows; row++)
            {
                int sy = bottom + row, ty = destY + row;
                if (sy < 0 || sy >= sourceHeight || ty < 0 || ty >= height) continue;
                for (int column = 0; column < columns; column++)
                {
                    int sx = left + column, tx = destX + column;
                    if (sx < 0 || sx >= sourceWidth || tx < 0 || tx >= width) continue;
                    Pixels[ty * width + tx] = Stored(from != null ? from[sy * sourceWidth + sx] : Color.black);
                }
            }
        }

        internal Color Stored(Color color)
        {
            Color32 bytes = color;
            Color rounded = bytes;
            if (format == TextureFormat.RGB24) rounded.a = 1f;
            if (format == TextureFormat.Alpha8) rounded = new Color(1f, 1f, 1f, rounded.a);
            return rounded;
        }

        internal bool HasAlpha => format != TextureFormat.RGB24;

        /// <summary>Replaces size and pixels with a decoded image (rows from the bottom).</summary>
        internal void Load(int newWidth, int newHeight, Color32[] pixels, bool alpha)
        {
            format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            Resize(newWidth, newHeight);
            Color[] target = Pixels;
            for (int i = 0; i < target.Length; i++) target[i] = pixels[i];
        }

        private byte[] RawBytes()
        {
            Color[] pixels = Pixels;
            int stride = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            var bytes = new byte[pixels.Length * stride];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                int o = i * stride;
                switch (format)
                {
                    case TextureFormat.RGB24: bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b; break;
                    case TextureFormat.Alpha8: bytes[o] = c.a; break;
                    case TextureFormat.ARGB32: bytes[o] = c.a; bytes[o + 1] = c.r; bytes[o + 2] = c.g; bytes[o + 3] = c.b; break;
                    default: bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b; bytes[o + 3] = c.a; break;
                }
            }
            return bytes;
        }

        private int Wrap(int value, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) return ((value % size) + size) % size;
            return Mathf.Clamp(value, 0, size - 1);
        }
    }
}
