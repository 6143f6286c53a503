// Stand-in for the Unity engine (UnityEngine.CoreModule): QualitySettings (six quality levels, values kept) and SystemInfo (a headless machine with no GPU).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }

    public static class QualitySettings
    {
        private static readonly string[] levelNames = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int level = levelNames.Length - 1;

        public static string[] names => (string[])levelNames.Clone();

        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);

        /// <summary>
        /// Unity uses the flag to decide on costly changes such as anti-aliasing; here it is
        /// ignored.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index >= 0 && index < levelNames.Length)
            {
                level = index;
            }
        }

        public static int vSyncCount { get; set; } = 1;

        public static int antiAliasing { get; set; }

        public static float lodBias { get; set; } = 1f;

        /// <summary>
        /// Always Linear here, unlike Unity, which reports the project's chosen color space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static string graphicsDeviceName => "Null Device";

        public static int maxTextureSize => 16384;

        public static bool graphicsUVStartsAtTop => false;

        public static string deviceModel => Environment.MachineName;

        /// <summary>No GPU: render textures get no multisampling.</summary>
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc) => 1;
    }
}
