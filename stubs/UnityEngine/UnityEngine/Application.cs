// Stand-in for the Unity engine (UnityEngine.CoreModule): Application, the running player's facts, log events and Quit (which sets EngineLoop's quit state).
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public enum SystemLanguage
    {
        Afrikaans = 0,
        Arabic = 1,
        Basque = 2,
        Belarusian = 3,
        Bulgarian = 4,
        Catalan = 5,
        Chinese = 6,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Estonian = 11,
        Faroese = 12,
        Finnish = 13,
        French = 14,
        German = 15,
        Greek = 16,
        Hebrew = 17,
        Hungarian = 18,
        Icelandic = 19,
        Indonesian = 20,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Latvian = 24,
        Lithuanian = 25,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        SerboCroatian = 31,
        Slovak = 32,
        Slovenian = 33,
        Spanish = 34,
        Swedish = 35,
        Thai = 36,
        Turkish = 37,
        Ukrainian = 38,
        Vietnamese = 39,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42,
    }

    public static class Application
    {
        private const string CompanyName = "Bririno";
        private const string ProductName = "Bririno Ascent";
        private static string persistentPath;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static void Quit() => Quit(0);

        /// <summary>Asks the player to stop after this frame with that exit code; the process is not killed.</summary>
        public static void Quit(int exitCode) => EngineLoop.RequestQuit(exitCode);

        public static bool isPlaying => true;

        public static bool isEditor => false;

        /// <summary>True when the platform played is Android or iPhone.</summary>
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;

        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the player window really has
        /// focus.
        /// </summary>
        public static bool isFocused => true;

        /// <summary>
        /// Always false here, whereas in Unity it is true while a level is being loaded.
        /// </summary>
        public static bool isLoadingLevel => false;

        public static bool isBatchMode
        {
            get
            {
                foreach (var arg in Environment.GetCommandLineArgs())
                {
                    if (string.Equals(arg, "-batchmode", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>The player the env var UNITY_PLATFORM names (e.g. WindowsPlayer, Android, IPhonePlayer), read once; else this OS's player.</summary>
        public static RuntimePlatform platform { get; } =
            Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_PLATFORM"), false, out RuntimePlatform named) && Enum.IsDefined(named) ? named
            : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        /// <summary>The env var UNITY_PERSISTENT_DATA_PATH if set, else ~/.config/unity3d/company/product; made on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity picks the default folder per OS, such as AppData/LocalLow on Windows or
                // Library/Application Support on macOS. This stub uses the ~/.config/unity3d
                // layout on every OS and falls back to the temp folder when no home folder is
                // found.
                var path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (string.IsNullOrEmpty(home))
                    {
                        home = Path.GetTempPath();
                    }
                    path = Path.Combine(home, ".config", "unity3d", CompanyName, ProductName);
                }
                if (path != persistentPath)
                {
                    Directory.CreateDirectory(path);
                    persistentPath = path;
                }
                return path;
            }
        }

        public static string dataPath
        {
            get
            {
                var folder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var entry = Assembly.GetEntryAssembly()?.GetName().Name ?? "Player";
                return Path.Combine(folder, entry + "_Data");
            }
        }

        /// <summary>The entry assembly's informational version (without a build suffix), else 1.0.</summary>
        public static string version
        {
            get
            {
                var entry = Assembly.GetEntryAssembly();
                var text = entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (string.IsNullOrEmpty(text))
                {
                    return "1.0";
                }
                var plus = text.IndexOf('+');
                return plus >= 0 ? text.Substring(0, plus) : text;
            }
        }

        /// <summary>Changes with every build of the engine stand-in (its module id).</summary>
        public static string buildGUID => typeof(Application).Module.ModuleVersionId.ToString("N");

        public static SystemLanguage systemLanguage
        {
            get
            {
                var culture = CultureInfo.CurrentUICulture;
                switch (culture.TwoLetterISOLanguageName)
                {
                    case "de": return SystemLanguage.German;
                    case "es": return SystemLanguage.Spanish;
                    case "fr": return SystemLanguage.French;
                    case "it": return SystemLanguage.Italian;
                    case "ja": return SystemLanguage.Japanese;
                    case "ko": return SystemLanguage.Korean;
                    case "pt": return SystemLanguage.Portuguese;
                    case "ru": return SystemLanguage.Russian;
                    case "pl": return SystemLanguage.Polish;
                    case "tr": return SystemLanguage.Turkish;
                    case "nl": return SystemLanguage.Dutch;
                    case "sv": return SystemLanguage.Swedish;
                    case "uk": return SystemLanguage.Ukrainian;
                    case "zh":
                        return culture.Name.Contains("Hant") || culture.Name.EndsWith("TW") || culture.Name.EndsWith("HK")
                            ? SystemLanguage.ChineseTraditional
                            : SystemLanguage.ChineseSimplified;
                    // Any language not listed above, such as Finnish or Greek, comes back as
                    // English here, whereas Unity returns that language's own SystemLanguage value
                    // or Unknown.
                    default: return SystemLanguage.English;
                }
            }
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null)
            {
                return;
            }
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("Exception in a log handler: " + e);
                }
            }
        }

        internal static void RaiseLogThreaded(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceivedThreaded;
            if (handlers == null)
            {
                return;
            }
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("Exception in a log handler: " + e);
                }
            }
        }

        internal static void RaiseQuitting()
        {
            var handlers = quitting;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
