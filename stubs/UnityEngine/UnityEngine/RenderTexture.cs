// Stand-in for the Unity engine (UnityEngine.CoreModule): render targets are blank images of the right size.
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public struct RenderTextureDescriptor
    {
        internal RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        internal int depthBufferBits { get; set; }
        internal RenderTextureFormat colorFormat { get; set; }
    }

    /// <summary>
    /// A render target. Nothing draws into it headless, so its pixels stay blank unless a Blit or
    /// a screen capture copies some in.
    /// </summary>
    public class RenderTexture : Texture
    {
        private bool created;
        private int samples = 1;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Resize(width, height);
            this.depth = depth;
            this.format = format;
            name = string.Empty;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format)
        {
        }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat)
        {
            antiAliasing = desc.msaaSamples;
        }

        /// <summary>The target that ReadPixels reads; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        internal int depth { get; set; }
        internal RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public int antiAliasing
        {
            get => samples;
            set => samples = Mathf.Max(1, value);
        }

        public RenderTextureDescriptor descriptor =>
            new RenderTextureDescriptor(width, height, format, depth) { msaaSamples = antiAliasing };

        public bool Create()
        {
            // Only sets a flag in this stub, whereas Unity allocates the target on the graphics
            // device.
            created = true;
            return true;
        }

        public bool IsCreated() => created;

        /// <summary>Frees the target; its pixels are blank when it is made again.</summary>
        public void Release()
        {
            created = false;
            Pixels = null;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Always a new texture in this stub, unlike Unity, which reuses pooled temporaries.
            var texture = new RenderTexture(width, height, depthBuffer, format);
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            // Destroys the texture, whereas Unity returns it to the temporary pool.
            temp.Release();
            Destroy(temp);
        }
    }

    /// <summary>Copies between textures; nothing is drawn.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, Vector2.one, Vector2.zero);
        }

        /// <summary>Each target pixel reads the source at its own uv times scale plus offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            Color[] from = source.Pixels, to = dest.Pixels;
            int width = dest.width, height = dest.height;
            for (int y = 0; y < height; y++)
            {
                float v = (y + 0.5f) / height * scale.y + offset.y;
                int sy = Mathf.Clamp(Mathf.FloorToInt(v * source.height), 0, source.height - 1);
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) / width * scale.x + offset.x;
                    int sx = Mathf.Clamp(Mathf.FloorToInt(u * source.width), 0, source.width - 1);
                    to[y * width + x] = from[sy * source.width + sx];
                }
            }
        }
    }
}
