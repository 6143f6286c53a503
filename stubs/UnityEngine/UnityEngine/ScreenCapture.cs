// Stand-in for the Unity engine (UnityEngine.ScreenCaptureModule): the screen shows nothing headless, so captures are opaque black images of the screen's size.
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        /// <summary>Writes the PNG at once, superSize times the screen's size.</summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            Texture2D shot = Blank(Screen.width * Mathf.Max(1, superSize), Screen.height * Mathf.Max(1, superSize));
            string folder = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllBytes(filename, shot.EncodeToPNG());
        }

        public static Texture2D CaptureScreenshotAsTexture() => Blank(Screen.width, Screen.height);

        private static Texture2D Blank(int width, int height)
        {
            var shot = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color[] pixels = shot.Pixels;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.black;
            return shot;
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture == null) return;
            Color[] pixels = renderTexture.Pixels;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.black;
        }
    }
}
