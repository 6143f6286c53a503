/*
 * Computes the render-texture size and MSAA sample count for preview snapshots. Size picks a base
 * size for the preview kind, scales it in quarter steps toward the displayed pixels, then limits
 * the larger side to the hardware limit. SupportedSamples asks the platform how many of four
 * requested samples a texture's format allows.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    // Preview snapshots scale their intrinsic size to the displayed pixels,
    // capped at twice that size and by the hardware texture limit; mobile keeps
    // the intrinsic size.
    public static class PreviewRenderQuality
    {
        public static Vector2Int Size(Vector2 pixels, bool showcase, bool mobile, int hardwareLimit)
        {
            Vector2Int intrinsic = showcase ?
                mobile ? new Vector2Int(512, 640) : new Vector2Int(720, 900) :
                new Vector2Int(384, 256);
            float requested = 1;
            if (!mobile && float.IsFinite(pixels.x) && float.IsFinite(pixels.y))
            {
                // Example: a desktop showcase of 720x900 shown at 1000x1300 gives max(1, 1.39,
                // 1.44) = 1.44; times 4 ceils to 6, which is 1.5, giving 1080x1350. Non-finite
                // pixels keep scale 1.
                requested = Mathf.Ceil(Mathf.Max(
                    1, pixels.x / intrinsic.x, pixels.y / intrinsic.y) * 4) / 4;
                requested = Mathf.Min(requested, 2);
            }
            // This cap also applies on mobile and can push the scale below 1; a limit of 0 or less
            // counts as 1, so the result falls to the 1x1 floor below.
            requested = Mathf.Min(requested,
                Mathf.Max(1, hardwareLimit) / (float)Mathf.Max(intrinsic.x, intrinsic.y));
            return new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(intrinsic.x * requested)),
                Mathf.Max(1, Mathf.RoundToInt(intrinsic.y * requested)));
        }

        public static int SupportedSamples(RenderTexture texture, bool mobile)
        {
            if (mobile) return 1;
            RenderTextureDescriptor descriptor = texture.descriptor;
            // The descriptor is a struct copy, so requesting 4 samples here leaves the texture
            // itself unchanged; the result is at least 1 even if the query reports 0.
            descriptor.msaaSamples = 4;
            return Mathf.Max(1,
                SystemInfo.GetRenderTextureSupportedMSAASampleCount(descriptor));
        }
    }
}
