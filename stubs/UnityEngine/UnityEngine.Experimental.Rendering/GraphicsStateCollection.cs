// Stand-in for the Unity engine (UnityEngine.Experimental.Rendering): the graphics state collection (a record of traced states, kept in a file).
using System;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// A record of the graphics states seen while tracing. Nothing is drawn headless, so a trace
    /// records no states; the file keeps the device, platform and quality it was made for.
    /// </summary>
    public class GraphicsStateCollection : Object
    {
        private bool tracing;

        public GraphicsStateCollection()
        {
            graphicsDeviceType = SystemInfo.graphicsDeviceType;
            runtimePlatform = Application.platform;
            int level = QualitySettings.GetQualityLevel();
            string[] names = QualitySettings.names;
            qualityLevelName = names != null && level >= 0 && level < names.Length ? names[level] : string.Empty;
        }

        public GraphicsDeviceType graphicsDeviceType { get; set; }
        public RuntimePlatform runtimePlatform { get; set; }
        public string qualityLevelName { get; set; }
        public int variantCount { get; private set; }
        public int totalGraphicsStateCount { get; private set; }
        public int completedWarmupCount { get; private set; }
        public bool isWarmedUp { get; private set; }

        /// <summary>
        /// Always returns true and only sets the flag: unlike Unity, where a trace collects the
        /// shader variants and states used while it runs, nothing here changes variantCount or
        /// totalGraphicsStateCount, which only LoadFromFile sets.
        /// </summary>
        public bool BeginTrace()
        {
            tracing = true;
            return true;
        }

        public void EndTrace()
        {
            tracing = false;
        }

        /// <summary>Warms every recorded state at once; the returned job is already complete.</summary>
        public Unity.Jobs.JobHandle WarmUp()
        {
            completedWarmupCount = totalGraphicsStateCount;
            isWarmedUp = true;
            return default(Unity.Jobs.JobHandle);
        }

        public bool SaveToFile(string filePath)
        {
            try
            {
                File.WriteAllLines(filePath, new[]
                {
                    "device=" + graphicsDeviceType,
                    "platform=" + runtimePlatform,
                    "quality=" + qualityLevelName,
                    "variants=" + variantCount,
                    "states=" + totalGraphicsStateCount,
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LoadFromFile(string filePath)
        {
            try
            {
                foreach (string line in File.ReadAllLines(filePath))
                {
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    string key = line.Substring(0, split), value = line.Substring(split + 1);
                    if (key == "device" && Enum.TryParse(value, out GraphicsDeviceType device)) graphicsDeviceType = device;
                    else if (key == "platform" && Enum.TryParse(value, out RuntimePlatform platform)) runtimePlatform = platform;
                    else if (key == "quality") qualityLevelName = value;
                    else if (key == "variants" && int.TryParse(value, out int variants)) variantCount = variants;
                    else if (key == "states" && int.TryParse(value, out int states)) totalGraphicsStateCount = states;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
