// Stand-in for the Unity engine (UnityEngine.CoreModule): Screen, a headless 1920x1080 display whose window size SetResolution changes.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5,
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0d : (double)numerator / denominator;

        public override string ToString() => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio + "Hz";
    }

    public static class Screen
    {
        private const int DisplayWidth = 1920;
        private const int DisplayHeight = 1080;
        private static int widthValue = DisplayWidth;
        private static int heightValue = DisplayHeight;

        public static int width => widthValue;

        public static int height => heightValue;

        public static float dpi => 96f;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution => new Resolution
        {
            width = DisplayWidth,
            height = DisplayHeight,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        public static Resolution[] resolutions => new[] { currentResolution };

        public static Rect safeArea => new Rect(0f, 0f, widthValue, heightValue);

        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;

        public static bool autorotateToPortrait { get; set; }

        public static bool autorotateToPortraitUpsideDown { get; set; }

        public static bool autorotateToLandscapeLeft { get; set; } = true;

        public static bool autorotateToLandscapeRight { get; set; } = true;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }
            widthValue = width;
            heightValue = height;
            fullScreenMode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        internal static void ResetDisplay()
        {
            widthValue = DisplayWidth;
            heightValue = DisplayHeight;
            fullScreenMode = FullScreenMode.FullScreenWindow;
            orientation = ScreenOrientation.LandscapeLeft;
        }
    }
}
