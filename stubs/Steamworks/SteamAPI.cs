// Stand-in for Steamworks.NET (SteamAPI) and the Steam client: a local client that lives in this process.
using System;
using System.IO;

namespace Steamworks
{
    public static class SteamAPI
    {
        // Running when this machine names an app id: env STEAM_APPID, else a steam_appid.txt file.
        public static bool IsSteamRunning()
        {
            return SteamClient.ReadAppId() != 0;
        }

        public static bool Init()
        {
            // Succeeds whenever an app id is found, with no Steam client running, unlike
            // SteamAPI.Init; a second call returns true without reading the id again.
            return SteamClient.Start();
        }

        public static void Shutdown()
        {
            SteamClient.Stop();
        }

        // Delivers the call results and callbacks queued since the last call.
        public static void RunCallbacks()
        {
            if (SteamClient.Initialized)
            {
                CallbackQueue.Run();
            }
        }
    }

    // The local Steam client's own state: app id, the signed-in user and the storage folder.
    internal static class SteamClient
    {
        /// <summary>
        /// Every session signs in as this one fixed id, where Steam uses the account that is logged
        /// in.
        /// </summary>
        internal const ulong LocalSteamId = 76561197960265729UL;

        internal static bool Initialized { get; private set; }
        internal static uint AppId { get; private set; }
        internal static string StoragePath { get; private set; }

        internal static uint ReadAppId()
        {
            var fromEnvironment = Environment.GetEnvironmentVariable("STEAM_APPID");
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
            {
                return ParseAppId(fromEnvironment);
            }
            foreach (var folder in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
            {
                var path = Path.Combine(folder ?? string.Empty, "steam_appid.txt");
                if (File.Exists(path))
                {
                    return ParseAppId(File.ReadAllText(path));
                }
            }
            return 0;
        }

        private static uint ParseAppId(string text)
        {
            var first = text.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return first.Length > 0 && uint.TryParse(first[0], out var appId) ? appId : 0;
        }

        internal static bool Start()
        {
            if (Initialized)
            {
                return true;
            }
            var appId = ReadAppId();
            if (appId == 0)
            {
                return false;
            }
            AppId = appId;
            var configured = Environment.GetEnvironmentVariable("STEAM_STORAGE_PATH");
            StoragePath = !string.IsNullOrWhiteSpace(configured)
                ? configured
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    "SteamStandIn", appId.ToString());
            Initialized = true;
            return true;
        }

        internal static void Stop()
        {
            if (!Initialized)
            {
                return;
            }
            SteamNetworkingSockets.CloseAll();
            SteamMatchmaking.LeaveAll();
            SteamUserStats.Forget();
            CallbackQueue.Clear();
            Initialized = false;
            AppId = 0;
        }

        internal static string PersonaName
        {
            get
            {
                var name = Environment.GetEnvironmentVariable("STEAM_PERSONA");
                return string.IsNullOrWhiteSpace(name) ? Environment.UserName : name;
            }
        }

        // Like Steamworks.NET, interface calls need a successful Init first.
        internal static void Require()
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("Steamworks is not initialized.");
            }
        }
    }
}
