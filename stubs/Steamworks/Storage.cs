// Stand-in for Steamworks.NET (SteamUserStats, SteamRemoteStorage): achievements and cloud files kept in the client's storage folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Steamworks
{
    public static class SteamUserStats
    {
        private const string FileName = "achievements.txt";

        // Unlocked achievement name -> unlock time (Unix seconds); null until read from the folder.
        private static Dictionary<string, long> unlocked;

        private static Dictionary<string, long> Unlocked
        {
            get
            {
                if (unlocked == null)
                {
                    unlocked = new Dictionary<string, long>(StringComparer.Ordinal);
                    var path = Path.Combine(SteamClient.StoragePath, FileName);
                    if (File.Exists(path))
                    {
                        foreach (var line in File.ReadAllLines(path))
                        {
                            var parts = line.Split('\t');
                            if (parts[0].Length > 0)
                            {
                                unlocked[parts[0]] = parts.Length > 1 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var time) ? time : 0;
                            }
                        }
                    }
                }
                return unlocked;
            }
        }

        // Changes the local state only; StoreStats keeps it.
        public static bool SetAchievement(string pchName)
        {
            SteamClient.Require();
            // Any nonblank name without a tab or line break is accepted here and marked unlocked,
            // unlike Steam, where SetAchievement returns false for an achievement the app has not
            // defined.
            if (string.IsNullOrWhiteSpace(pchName) || pchName.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
            {
                return false;
            }
            if (!Unlocked.ContainsKey(pchName))
            {
                Unlocked[pchName] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            return true;
        }

        /// <summary>
        /// The file is written at once and the return value is the outcome, unlike Steam, where
        /// true means only that the request was sent and the result arrives later in a
        /// UserStatsStored_t callback.
        /// </summary>
        public static bool StoreStats()
        {
            SteamClient.Require();
            var lines = new List<string>();
            foreach (var entry in Unlocked)
            {
                lines.Add(entry.Key + "\t" + entry.Value.ToString(CultureInfo.InvariantCulture));
            }
            try
            {
                Directory.CreateDirectory(SteamClient.StoragePath);
                var path = Path.Combine(SteamClient.StoragePath, FileName);
                File.WriteAllLines(path + ".tmp", lines);
                File.Move(path + ".tmp", path, true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        internal static void Forget()
        {
            unlocked = null;
        }
    }

    public static class SteamRemoteStorage
    {
        private const int MaxFileBytes = 100 * 1024 * 1024;

        // The file's path under the remote folder, or null for a name that would leave it.
        private static string PathOf(string pchFile)
        {
            if (string.IsNullOrWhiteSpace(pchFile) || pchFile.Contains('\\') || Path.IsPathRooted(pchFile))
            {
                return null;
            }
            foreach (var part in pchFile.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == "..")
                {
                    return null;
                }
            }
            return Path.Combine(SteamClient.StoragePath, "remote", pchFile);
        }

        public static bool FileExists(string pchFile)
        {
            SteamClient.Require();
            var path = PathOf(pchFile);
            return path != null && File.Exists(path);
        }

        public static int GetFileSize(string pchFile)
        {
            SteamClient.Require();
            var path = PathOf(pchFile);
            return path != null && File.Exists(path) ? (int)Math.Min(int.MaxValue, new FileInfo(path).Length) : 0;
        }

        // Returns the number of bytes read: at most cubDataToRead, 0 for a missing file.
        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            SteamClient.Require();
            var path = PathOf(pchFile);
            if (path == null || pvData == null || cubDataToRead <= 0 || !File.Exists(path))
            {
                return 0;
            }
            using (var stream = File.OpenRead(path))
            {
                var wanted = Math.Min(cubDataToRead, pvData.Length);
                var read = 0;
                int step;
                while (read < wanted && (step = stream.Read(pvData, read, wanted - read)) > 0)
                {
                    read += step;
                }
                return read;
            }
        }

        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            SteamClient.Require();
            var path = PathOf(pchFile);
            if (path == null || pvData == null || cubData < 0 || cubData > pvData.Length || cubData > MaxFileBytes)
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = File.Create(path + ".tmp"))
                {
                    stream.Write(pvData, 0, cubData);
                }
                File.Move(path + ".tmp", path, true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
