/*
 * Exercises the game's start-up, save files, cloud sync, achievements and tester diagnostics, both
 * in this test process and in separate player processes. PlayerProcess launches the player DLL
 * under dotnet with -batchmode, its own data folder and extra environment variables, and collects
 * stdout and stderr until the player exits, a deadline passes or a stop condition holds. Several
 * facts then assert on log lines the player printed. LoopbackSink listens on a loopback port and
 * is set as the proxy, so any outgoing HTTP shows up in its Requests, and the diagnostics facts
 * can require that list to stay empty. In-process facts build the game through the non-public
 * AscentBootstrap.CreateDemo via reflection and install platform services, restoring a local one
 * afterwards where they replace it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Bririno.Ascent.Tests
{
    /// <summary>Starts the player process with development flags; every start gets its own data folder and a time limit.</summary>
    internal static class PlayerProcess
    {
        /// <summary>
        /// Resolved once from the repository root, so the stub player must already be built in
        /// Debug for net10.0. The tester-build stamp is also written beside this DLL.
        /// </summary>
        internal static readonly string PlayerDll = Path.Combine(RepositoryRoot(), "stubs", "UnityPlayer", "bin", "Debug", "net10.0", "UnityPlayer.dll");

        /// <summary>
        /// Walks up from the test binaries' folder until one holds BririnoAscent.slnx. If no
        /// ancestor does, folder ends as null and reading FullName throws while PlayerDll is
        /// initialised.
        /// </summary>
        private static string RepositoryRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "BririnoAscent.slnx")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        /// <summary>Runs the player until it quits (exit code) or the time is up (null, process ended).</summary>
        public static int? Run(string dataFolder, int seconds, out string output, IDictionary<string, string> environment, params string[] flags)
        {
            // Passes no stop condition, so only exit or the deadline ends the wait.
            return Run(dataFolder, seconds, null, out output, environment, flags);
        }

        /// <summary>As Run, but ends the player as soon as stop() holds; it then returns null.</summary>
        public static int? Run(string dataFolder, int seconds, Func<bool> stop, out string output, IDictionary<string, string> environment, params string[] flags)
        {
            // UseShellExecute must be false so that output redirection works and the Environment
            // edits below reach the child.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(PlayerDll);
            start.ArgumentList.Add("-batchmode");
            foreach (var flag in flags)
            {
                start.ArgumentList.Add(flag);
            }
            // Points the player's persistent data at the caller's folder, so each run's saves and
            // profiles land in a temp folder the test can inspect.
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataFolder;
            // Removed so the player does not inherit this variable from the test runner's
            // environment. Caller entries applied next can still set it.
            start.Environment.Remove("STEAM_APPID");
            if (environment != null)
            {
                // Caller entries are applied last and overwrite the defaults above, the data path
                // included.
                foreach (var pair in environment)
                {
                    start.Environment[pair.Key] = pair.Value;
                }
            }
            var text = new StringBuilder();
            using var process = new Process { StartInfo = start };
            // Both handlers run on thread-pool threads and may overlap, hence the lock. A null
            // Data marks the end of a stream and is skipped.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls every 100 ms, so the deadline and stop() are checked about ten times a second.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!process.WaitForExit(100))
            {
                if (DateTime.UtcNow > deadline || (stop != null && stop()))
                {
                    // Kill(true) ends the whole process tree. The following WaitForExit lets the
                    // handlers finish before the text is read.
                    process.Kill(true);
                    process.WaitForExit();
                    lock (text) output = text.ToString();
                    return null;
                }
            }
            // After a timed wait returns true, this parameterless WaitForExit also waits for the
            // redirected streams to drain, so output holds the final lines.
            process.WaitForExit();
            lock (text) output = text.ToString();
            return process.ExitCode;
        }
    }

    /// <summary>A loopback listener standing where a proxy would: it records what reaches it and answers nothing.</summary>
    internal sealed class LoopbackSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; Address reads the chosen port from
        /// LocalEndpoint once Start has run.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> requests = new List<string>();
        private readonly Thread thread;

        public LoopbackSink()
        {
            listener.Start();
            thread = new Thread(Accept) { IsBackground = true };
            thread.Start();
        }

        public string Address => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public string[] Requests { get { lock (requests) return requests.ToArray(); } }

        /// <summary>
        /// Takes one connection at a time and records only its first read of up to 4096 bytes,
        /// decoded as ASCII. It then closes the connection without answering, so a client using
        /// this as a proxy never gets through.
        /// </summary>
        private void Accept()
        {
            // Dispose stops the listener, which makes the blocked AcceptTcpClient throw; either
            // caught exception ends the background thread quietly.
            try
            {
                while (true)
                {
                    using var client = listener.AcceptTcpClient();
                    var buffer = new byte[4096];
                    int read = client.GetStream().Read(buffer, 0, buffer.Length);
                    lock (requests) requests.Add(Encoding.ASCII.GetString(buffer, 0, read));
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose() => listener.Stop();
    }

    /// <summary>The player's start builds the whole game and runs frames without an exception.</summary>
    public sealed class StartTests : EngineTest
    {
        [Fact]
        public void ThePlayerStartBuildsEveryPartOfTheGameAndRunsFramesWithoutAnException()
        {
            // Subscribed before the start so that warnings and exceptions logged during start-up
            // are captured too.
            var logs = new List<(string text, LogType type)>();
            Application.LogCallback record = (text, stack, type) => logs.Add((text, type));
            Application.logMessageReceived += record;
            try
            {
                // Starts the player in this process from the test binaries' folder, then steps 300
                // frames.
                UnityPlayer.Player.Start(AppContext.BaseDirectory);
                for (int frame = 0; frame < 300; frame++)
                {
                    EngineLoop.RunFrame();
                }
            }
            finally
            {
                // Unsubscribed in finally so later facts in this process don't write into this
                // list.
                Application.logMessageReceived -= record;
            }

            // Any log of type Exception during the start or the 300 frames fails the fact.
            Assert.DoesNotContain(logs, log => log.type == LogType.Exception);
            // Each core object is found by type and must carry its fixed name.
            // FindFirstObjectByType returns null when none exists, and reading .name then throws.
            var game = Object.FindFirstObjectByType<AscentGame>();
            Assert.Equal("ASCENT_GAME", game.name);
            Assert.Equal("ASCENT_INPUT", Object.FindFirstObjectByType<AscentInputRouter>().name);
            Assert.Equal("CLOUD_SAVE_SYNC", Object.FindFirstObjectByType<CloudSaveSyncCoordinator>().name);
            Assert.Equal("COMBAT_FEEDBACK", Object.FindFirstObjectByType<CombatFeedback>().name);
            Assert.Equal("NETWORK_SESSION_LAUNCHER", Object.FindFirstObjectByType<NetworkSessionLauncher>().name);
            Assert.Equal("ASCENT_UGUI", Object.FindFirstObjectByType<AscentRuntimeUi>().name);
            var mobileInput = Object.FindFirstObjectByType<MobileCombatInput>();
            Assert.Equal("MOBILE_COMBAT_INPUT", mobileInput.name);
            // The mobile input must drive the very player object the game holds.
            Assert.Same(game.Player, mobileInput.Player);
            Assert.True(game.ChoosingHero);
            Assert.True(PlatformServices.Current.IsInitialized);
            Assert.True(File.Exists(SaveGameRepository.LocalPath));
            // Without the volume profile asset the game warns and builds no global volume.
            Assert.Contains(logs, log => log.type == LogType.Warning && log.text.Contains("Rendering/AscentDesktopVolume"));
            Assert.Null(Object.FindFirstObjectByType<UnityEngine.Rendering.Volume>());
        }
    }

    /// <summary>Save, checkpoint and resume, and cloud sync through the platform service.</summary>
    public sealed class SaveCheckpointTests : EngineTest
    {
        /// <summary>
        /// xunit creates a new class instance for each fact, so every fact gets its own temp
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ascent-save-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// CreateDemo is static and non-public, so it is reached through reflection and called as
        /// Invoke(null, null).
        /// </summary>
        private static readonly MethodInfo CreateDemo = typeof(AscentBootstrap).GetMethod("CreateDemo", BindingFlags.Static | BindingFlags.NonPublic);

        [Fact]
        public void ACheckpointWrittenOnOneStartResumesToAClearOnTheNextAndIsGoneAfter()
        {
            // A fresh profile name per fact keeps the three runs below on one save while keeping
            // that save apart from other facts.
            var profile = "-ascentCheckpointProfile=" + Guid.NewGuid().ToString("N");
            // Three player runs in order on the same folder and profile: write leaves a
            // checkpoint, resume loads it from the local save and reaches one clear, and verify
            // runs last.
            Assert.Equal(0, PlayerProcess.Run(folder, 120, out var write, null, "-ascentCheckpointDisk=write", profile));
            Assert.Contains("[CheckpointDisk] mode=write source= passed=True", write);
            Assert.Equal(0, PlayerProcess.Run(folder, 150, out var resume, null, "-ascentCheckpointDisk=resume", profile));
            Assert.Contains("[CheckpointDisk] mode=resume source=local passed=True clears=1", resume);
            Assert.Equal(0, PlayerProcess.Run(folder, 120, out var verify, null, "-ascentCheckpointDisk=verify", profile));
            Assert.DoesNotContain("Exception:", write + resume + verify);
            // Single requires exactly one profile folder, and it must hold a .bak of the save
            // after these runs.
            var saves = Directory.GetDirectories(Path.Combine(folder, "DevelopmentProfiles")).Single();
            Assert.True(File.Exists(Path.Combine(saves, "Saves", "ascent-save-v1.json.bak")));
        }

        [Fact]
        public void AVaultRewardCheckpointResumesWithoutPayingTheRewardTwice()
        {
            var profile = "-ascentCheckpointProfile=" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, PlayerProcess.Run(folder, 120, out var write, null, "-ascentCheckpointDisk=vault-write", profile));
            // Single requires exactly one [VaultDiskWrite] line, and that line must report
            // passed=True.
            Assert.Contains("passed=True", write.Split('\n').Single(line => line.StartsWith("[VaultDiskWrite]")));
            Assert.Equal(0, PlayerProcess.Run(folder, 120, out var resume, null, "-ascentCheckpointDisk=vault-resume", profile));
            // The resume run must report noReplay=True, meaning the vault reward was not paid a
            // second time.
            Assert.Contains("noReplay=True passed=True", resume);
        }

        [Fact]
        public void ATamperedPrimaryFallsBackToTheBackupWhichIsPromoted()
        {
            // Two saves are made, so the revision 1 copy is the one TryLoadBest is expected to
            // fall back to as the backup.
            var store = new SaveGameFileStore(folder, "store.json");
            Assert.True(store.TrySave(new AscentSaveData { revision = 1 }, null));
            Assert.True(store.TrySave(new AscentSaveData { revision = 2 }, null));
            // A payload edited without its checksum no longer counts, whatever revision it claims.
            File.WriteAllText(store.PrimaryPath, File.ReadAllText(store.PrimaryPath).Replace("\\\"revision\\\":2", "\\\"revision\\\":9"));

            // The edit matches escaped quotes, so the payload sits inside the file as a JSON
            // string. The edit leaves the stored checksum unmatched, so the primary is rejected
            // and the backup with revision 1 is loaded.
            Assert.True(store.TryLoadBest(null, out var loaded, out var source));
            Assert.Equal("backup", source);
            Assert.Equal(1, loaded.revision);
            // A second load reports local with revision 1, which shows the first load wrote the
            // backup's content back as the primary.
            Assert.True(store.TryLoadBest(null, out loaded, out source));
            Assert.Equal("local", source);
            Assert.Equal(1, loaded.revision);
            // With a null platform, the store records its cloud sync state as Unavailable.
            Assert.Equal(SaveCloudSyncState.Unavailable, store.LastCloudSyncState);
        }

        [Fact]
        public void TheNewerCloudRevisionWinsAndADivergentCopyOfTheSameRevisionIsKeptAsAConflict()
        {
            // Two stores share one file name and one platform. They stand for two devices with
            // separate folders but a single cloud.
            var platform = new LocalPlatformService();
            platform.Initialize();
            var fileName = "store-" + Guid.NewGuid().ToString("N") + ".json";
            var other = new SaveGameFileStore(Path.Combine(folder, "other-device"), fileName);
            var here = new SaveGameFileStore(Path.Combine(folder, "this-device"), fileName);

            Assert.True(here.TrySave(new AscentSaveData { revision = 3 }, null));
            // Only the other device saves through the platform, so the cloud holds revision 5
            // while this device has revision 3 locally.
            Assert.True(other.TrySave(new AscentSaveData { revision = 5, records = new RunRecordSaveData { clears = 2 } }, platform));
            // Cloud revision 5 beats local revision 3, so the cloud copy with clears 2 is loaded.
            Assert.True(here.TryLoadBest(platform, out var loaded, out var source));
            Assert.Equal("cloud", source);
            Assert.Equal(2, loaded.records.clears);
            // Loading again with no platform reports local revision 5, so the cloud copy was also
            // written to this device's file.
            Assert.True(here.TryLoadBest(null, out loaded, out source));
            Assert.Equal(("local", 5L), (source, loaded.revision));

            // A save while cloud writes are deferred stays local; the other device then saves the
            // same revision with other content.
            Assert.True(here.TrySave(new AscentSaveData { revision = 6, records = new RunRecordSaveData { clears = 3 } }, platform, deferCloudWrite: true));
            // Deferred: revision 6 with clears 3 stays local only.
            Assert.Equal(SaveCloudSyncState.Deferred, here.LastCloudSyncState);
            // The other device now writes revision 6 with clears 4, so both sides hold revision 6
            // with different content.
            Assert.True(other.TrySave(new AscentSaveData { revision = 6, savedUtcTicks = DateTime.UtcNow.Ticks, records = new RunRecordSaveData { clears = 4 } }, platform));
            // Equal revisions with different content: the cloud copy (clears 4) is loaded, and
            // this device's copy is kept as a conflict file inside ConflictDirectory.
            Assert.True(here.TryLoadBest(platform, out loaded, out source));
            Assert.Equal(("cloud", 4), (source, loaded.records.clears));
            Assert.Equal(SaveCloudSyncState.ConflictResolved, here.LastCloudSyncState);
            Assert.True(File.Exists(here.LastConflictPath));
            Assert.StartsWith(here.ConflictDirectory, here.LastConflictPath);
        }

        [Fact]
        public void ACloudSaveThatCouldNotBeReadIsNotOverwrittenByTheLocalCopy()
        {
            // CloudChangePlatform lets the fact make reads throw and inspect the stored byte
            // arrays.
            var platform = new CloudChangePlatform();
            platform.Initialize();
            var fileName = "store-" + Guid.NewGuid().ToString("N") + ".json";
            var here = new SaveGameFileStore(Path.Combine(folder, "this-device"), fileName);
            Assert.True(here.TrySave(new AscentSaveData { revision = 3 }, null));
            Assert.True(new SaveGameFileStore(Path.Combine(folder, "other-device"), fileName).TrySave(new AscentSaveData { revision = 5, records = new RunRecordSaveData { clears = 2 } }, platform));
            // The array reference is kept so the fact can later check that no write replaced the
            // cloud entry.
            var cloud = platform.Files[fileName];

            // While reads throw, TryLoadBest falls back to the local revision 3 and must leave the
            // cloud's revision 5 untouched.
            platform.FailReads = true;
            Assert.True(here.TryLoadBest(platform, out var loaded, out var source));
            Assert.Equal(("local", 3L), (source, loaded.revision));
            Assert.Same(cloud, platform.Files[fileName]);
            // Once reads work again, the cloud's revision 5 with clears 2 is loaded.
            platform.FailReads = false;
            Assert.True(here.TryLoadBest(platform, out loaded, out source));
            Assert.Equal(("cloud", 2), (source, loaded.records.clears));
        }

        [Fact]
        public void ACloudChangeDuringAnExpeditionWaitsAndIsAppliedBetweenRuns()
        {
            var platform = new CloudChangePlatform();
            // Installed before the demo is built so the game works against this platform. The
            // finally block restores a local service for later facts.
            PlatformServices.Install(platform);
            try
            {
                CreateDemo.Invoke(null, null);
                var game = Object.FindFirstObjectByType<AscentGame>();
                var sync = Object.FindFirstObjectByType<CloudSaveSyncCoordinator>();
                EngineLoop.RunFrame();
                game.SelectHero(HeroRoleId.Bram);
                Assert.False(game.ChoosingHero);

                // Another device saves a far newer revision through the same cloud.
                var other = new SaveGameFileStore(Path.Combine(folder, "other-device"), SaveGameRepository.CloudFileName);
                // Revision plus 1000 and clears plus 7 make the other device's save clearly newer,
                // and its effect on RunRecordBook.Clears easy to see.
                var clears = SaveGameRepository.Data.records.clears + 7;
                Assert.True(other.TrySave(new AscentSaveData { revision = SaveGameRepository.Data.revision + 1000, records = new RunRecordSaveData { clears = clears } }, platform));
                var otherBytes = platform.Files[SaveGameRepository.CloudFileName];
                // Raising the change during an expedition must only queue it: one deferred change,
                // with cloud writes deferred.
                platform.Raise(SaveGameRepository.CloudFileName);

                Assert.True(sync.HasPendingChange);
                Assert.Equal(1, sync.DeferredChanges);
                Assert.True(SaveGameRepository.CloudWritesDeferred);
                // A save now stays local, and the cloud entry is still the other device's array.
                Assert.True(SaveGameRepository.Save());
                Assert.Equal(SaveCloudSyncState.Deferred, SaveGameRepository.CloudSyncState);
                Assert.Same(otherBytes, platform.Files[SaveGameRepository.CloudFileName]);
                // Thirty frames in the middle of the run apply nothing and leave the clears count
                // unchanged.
                for (int frame = 0; frame < 30; frame++)
                {
                    EngineLoop.RunFrame();
                }
                Assert.Equal(0, sync.AppliedChanges);
                Assert.NotEqual(clears, RunRecordBook.Clears);

                // Restarting ends the run. Within RunUntil's limit of 10, the pending change must
                // be applied once, which loads the cloud copy and lifts the deferral.
                game.RestartRun();
                RunUntil(() => sync.AppliedChanges == 1, 10);
                Assert.False(sync.HasPendingChange);
                Assert.False(SaveGameRepository.CloudWritesDeferred);
                Assert.Equal("cloud", SaveGameRepository.LoadedSource);
                Assert.Equal(clears, RunRecordBook.Clears);
                Assert.StartsWith("CLOUD UPDATE APPLIED · CLOUD", sync.LastStatus);
            }
            finally
            {
                PlatformServices.Install(new LocalPlatformService());
            }
        }

        [Fact]
        public void AStoredCheckpointResumesTheRunButOneThatBreaksTheRulesIsDropped()
        {
            // A local service and a fresh demo; seed 4242 and hero Nox start a run that stores a
            // checkpoint.
            PlatformServices.Install(new LocalPlatformService());
            CreateDemo.Invoke(null, null);
            var game = Object.FindFirstObjectByType<AscentGame>();
            EngineLoop.RunFrame();
            game.SetRunSeed("4242");
            game.SelectHero(HeroRoleId.Nox);
            Assert.True(ExpeditionCheckpoint.TryLoad(out var started));
            // Serialised once so each variant below starts from its own independent copy of the
            // started checkpoint.
            var copy = JsonUtility.ToJson(started);

            var valid = JsonUtility.FromJson<ExpeditionCheckpointData>(copy);
            // Valid variant: wave 2 in a Treasure room, a route that ends at that room, and 31
            // shards.
            valid.wave = 2; valid.room = (int)ExpeditionRoomType.Treasure; valid.route = new[] { 0, valid.room }; valid.shards = 31;
            // The run is restarted first, then the checkpoint is set and reloaded, so
            // ContinueCheckpoint reads what came back from the platform.
            game.RestartRun();
            SaveGameRepository.SetCheckpoint(valid);
            Assert.True(SaveGameRepository.ReloadFromPlatform(out _));
            Assert.True(game.ContinueCheckpoint());
            Assert.Equal((2, 31, 4242), (game.Wave, game.Shards, game.RunSeed));
            Assert.Equal(ExpeditionRoomType.Treasure, game.CurrentRoom.Type);

            // A downed player with no conscious companion could never be revived.
            var stranded = JsonUtility.FromJson<ExpeditionCheckpointData>(copy);
            // The player has zero health and is downed, and every companion is downed too, so no
            // one is left to revive anyone.
            stranded.playerHealth = 0f; stranded.playerDowned = true; stranded.playerDownedSeconds = 1f;
            foreach (var companion in stranded.companions) companion.downed = true;
            game.RestartRun();
            SaveGameRepository.SetCheckpoint(stranded);
            // The reload itself succeeds, but the checkpoint is removed from the data and the game
            // no longer offers one.
            Assert.True(SaveGameRepository.ReloadFromPlatform(out _));
            Assert.False(game.HasCheckpoint);
            Assert.Null(SaveGameRepository.Data.checkpoint);
            Assert.False(game.ContinueCheckpoint());
        }

        /// <summary>A platform whose cloud reports changes made elsewhere, as a Steam client does.</summary>
        private sealed class CloudChangePlatform : IPlatformService, IPlatformCloudChangeService
        {
            /// <summary>
            /// Cloud files keyed by name. TryWriteCloudFile stores the caller's array itself, so
            /// facts can use reference equality to tell whether a write happened.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// When set, reads throw IOException instead of returning false.
            /// </summary>
            public bool FailReads;
            public event Action<string> CloudFileChanged;
            public string ProviderName => "TEST CLOUD";
            public string LocalUserId => "test-user";
            public string LocalDisplayName => "TEST";
            public bool IsInitialized { get; private set; }
            /// <summary>
            /// Reports only cloud storage; the lobby, invite and achievement members fail or do
            /// nothing.
            /// </summary>
            public PlatformCapability Capabilities => PlatformCapability.CloudStorage;
            public PlatformLobby CurrentLobby => default;
            public void Initialize() => IsInitialized = true;
            public bool UnlockAchievement(string achievementId) => false;
            public bool TryCreateLobby(int maxMembers, string connectAddress, out PlatformLobby lobby) { lobby = default; return false; }
            public bool TryJoinLobby(string lobbyId, out PlatformLobby lobby) { lobby = default; return false; }
            public void LeaveLobby() { }
            public bool TryInvite(string userId, out string message) { message = string.Empty; return false; }
            public bool TryReadCloudFile(string fileName, out byte[] data) => FailReads ? throw new IOException("cloud offline") : Files.TryGetValue(fileName, out data);
            public bool TryWriteCloudFile(string fileName, byte[] data) { Files[fileName] = data; return true; }
            /// <summary>
            /// Fires CloudFileChanged by hand, standing for a change made on another device.
            /// </summary>
            public void Raise(string fileName) => CloudFileChanged?.Invoke(fileName);
        }
    }

    /// <summary>Achievements through the local platform service.</summary>
    public sealed class LocalAchievementTests : EngineTest
    {
        [Fact]
        public void RunsEarnAchievementsInTheSaveAndTheLocalServiceUnlocksThem()
        {
            PlatformServices.Install(new LocalPlatformService());
            // Other tests in this process may have earned achievements already.
            SaveGameRepository.Data.earnedAchievementIds = Array.Empty<string>();
            // A first, uncleared Standard run earns FirstExpedition but not the Lumi clear.
            PlatformAchievementProgress.RecordRun(HeroRoleId.Lumi, false, ExpeditionDifficultyId.Standard);
            Assert.Contains(PlatformAchievementCatalog.FirstExpedition, SaveGameRepository.Data.earnedAchievementIds);
            Assert.DoesNotContain(PlatformAchievementCatalog.LumiClear, SaveGameRepository.Data.earnedAchievementIds);

            // A cleared Ascendant run with Lumi adds further achievements, and Subset requires
            // these four among the earned ids.
            PlatformAchievementProgress.RecordRun(HeroRoleId.Lumi, true, ExpeditionDifficultyId.Ascendant);
            var earned = SaveGameRepository.Data.earnedAchievementIds;
            Assert.Subset(new HashSet<string>(earned), new HashSet<string> { PlatformAchievementCatalog.FirstExpedition, PlatformAchievementCatalog.RiftPurified, PlatformAchievementCatalog.LumiClear, PlatformAchievementCatalog.AscendantClear });
            // The status counts every earned id, which may be more than four.
            Assert.Equal("ACHIEVEMENTS SYNCHRONIZED · " + earned.Length, PlatformAchievementProgress.LastStatus);
            // The local service keeps unlocked ids in a semicolon-separated PlayerPrefs string,
            // and every earned id must appear in it.
            var unlocked = PlayerPrefs.GetString("Ascent.PlatformMock.Achievements", "").Split(';');
            Assert.Subset(new HashSet<string>(unlocked), new HashSet<string>(earned));
        }

        [Fact]
        public void AchievementsStayPendingUntilAnInitializedServiceTakesThemAll()
        {
            // Four entries: the duplicate and the unknown id are not counted, leaving two distinct
            // real achievements.
            var ids = new[] { PlatformAchievementCatalog.NoxClear, "NOT_AN_ACHIEVEMENT", PlatformAchievementCatalog.NoxClear, PlatformAchievementCatalog.FirstExpedition };
            var offline = new LocalPlatformService();
            // An uninitialised service takes nothing, so both stay pending and TrySynchronize
            // returns false.
            Assert.False(PlatformAchievementProgress.TrySynchronize(offline, ids, out var pending));
            Assert.Equal(2, pending);
            Assert.Equal("ACHIEVEMENTS PENDING · 2", PlatformAchievementProgress.LastStatus);

            // After Initialize, the same list synchronizes fully with nothing left pending.
            offline.Initialize();
            Assert.True(PlatformAchievementProgress.TrySynchronize(offline, ids, out pending));
            Assert.Equal(0, pending);
            Assert.Equal("ACHIEVEMENTS SYNCHRONIZED · 2", PlatformAchievementProgress.LastStatus);
        }
    }

    /// <summary>Tester diagnostics, the consent probe and the report upload, kept on this machine.</summary>
    public sealed class TesterDiagnosticsTests : EngineTest
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ascent-diag-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Routes the player's HTTP and HTTPS traffic through the sink; an empty NO_PROXY exempts
        /// no host.
        /// </summary>
        private static Dictionary<string, string> ProxyTo(LoopbackSink sink) => new Dictionary<string, string>
        {
            ["HTTPS_PROXY"] = sink.Address, ["HTTP_PROXY"] = sink.Address, ["ALL_PROXY"] = sink.Address, ["NO_PROXY"] = "",
        };

        [Fact]
        public void TheConsentProbeDeclinesAcceptsAndWithdrawsWithoutSendingAnything()
        {
            using var sink = new LoopbackSink();
            // Combat smoke and diagnostics smoke run together in one player run of up to 120
            // seconds.
            var code = PlayerProcess.Run(folder, 120, out var output, ProxyTo(sink), "-ascentMainCombatSmoke", "-ascentTesterDiagnosticsSmoke");
            // Every check of the probe passed when this line is printed.
            Assert.Contains("[ConsentProbe] transportDisabled=True", output);
            Assert.DoesNotContain("Exception:", output);
            Assert.True(code == 0, output);
            // Single requires exactly one report folder. The stored consent must be the no answer,
            // one pending report must exist, and no receipt may be written.
            var reports = Directory.GetDirectories(Path.Combine(folder, "DevelopmentProfiles", "main-combat-smoke", "ConsentSmoke")).Single();
            Assert.Equal(TesterDiagnostics.ConsentNo, File.ReadAllText(Path.Combine(reports, "ConsentV1.txt")).Trim());
            Assert.Single(Directory.GetFiles(Path.Combine(reports, "AutoPendingV1"), "*.json"));
            Assert.False(File.Exists(Path.Combine(reports, "AutoReceiptV1.txt")));
            Assert.Empty(sink.Requests);
        }

        [Fact]
        public void DiagnosticsFlagsWriteTheSessionReportIntoTheIsolatedProfileAndSendNothing()
        {
            using var sink = new LoopbackSink();
            var reports = Path.Combine(folder, "DevelopmentProfiles", "diagnostics-smoke", "TesterReports");
            // Used as the stop condition: the player is ended once a session report appears, so
            // Run returns null instead of an exit code.
            Func<bool> written = () => Directory.Exists(reports) && Directory.GetFiles(reports, "session-*.json").Length > 0;
            var code = PlayerProcess.Run(folder, 60, written, out var output, ProxyTo(sink), "-ascentTesterDiagnosticsSmoke", "-ascentLocalDiagnostics", "-ascentAutoReportsV1");
            Assert.Null(code);
            Assert.True(written(), output);
            var report = JsonUtility.FromJson<TesterDiagnostics.Report>(File.ReadAllText(Directory.GetFiles(reports, "session-*.json").Single()));
            // The session id must be exactly 32 lowercase hex digits.
            Assert.Matches("^[a-f0-9]{32}$", report.session);
            // A build without a tester stamp carries no valid build id, so nothing is queued for upload.
            Assert.False(Directory.Exists(Path.Combine(reports, "AutoPendingV1")));
            // Nothing may appear in a TesterReports folder at the data root, outside the isolated
            // profile.
            Assert.False(Directory.Exists(Path.Combine(folder, "TesterReports")));
            Assert.Empty(sink.Requests);
        }

        [Fact]
        public void APrivateCoopRunWithoutAClientIdKeepsItsReportOutOfTheInstalledProfile()
        {
            var reports = Path.Combine(folder, "DevelopmentProfiles", "private-coop-smoke", "TesterReports");
            Func<bool> written = () => Directory.Exists(reports) && Directory.GetFiles(reports, "session-*.json").Length > 0;
            // The exit code is not checked here, only that the report lands under the private-coop
            // profile and not at the data root.
            PlayerProcess.Run(folder, 60, written, out var output, null, "-ascentInternetSmoke=host", "-ascentRelayLoopbackPort=1", "-ascentLocalDiagnostics", "-ascentAutoReportsV1");
            Assert.True(written(), output);
            Assert.False(Directory.Exists(Path.Combine(folder, "TesterReports")));
        }

        [Fact]
        public void AStampedWindowsPlayerUploadsItsReportToTheReportServerAndKeepsItsDigestAsTheReceipt()
        {
            // Binds port 0 to learn a free port, then frees it so the ingest server can listen
            // there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var received = Path.Combine(folder, "received");
            // A tester build carries its id beside the player's data folder; this run places one there.
            var id = Guid.NewGuid().ToString("D");
            var stamp = Path.Combine(Path.GetDirectoryName(PlayerProcess.PlayerDll), "tester-build-id.txt");
            // Deleted in finally so the stamp does not carry over into later player runs.
            File.WriteAllText(stamp, id);
            try
            {
                using (new ReportServer.IngestServer(port, received))
                {
                    var settings = new Dictionary<string, string>
                    {
                        ["UNITY_PLATFORM"] = "WindowsPlayer", ["ASCENT_REPORT_ENDPOINT"] = "http://127.0.0.1:" + port + ReportServer.IngestServer.Route, ["NO_PROXY"] = "127.0.0.1",
                    };
                    var code = PlayerProcess.Run(folder, 180, out var output, settings, "-ascentPauseQuitSmoke", "-ascentLocalDiagnostics", "-ascentAutoReportsV1");
                    Assert.True(code == 0, output);
                }
            }
            finally
            {
                File.Delete(stamp);
            }
            var reports = Path.Combine(folder, "DevelopmentProfiles", "pause-quit-smoke", "TesterReports");
            // The server stores one file named by session. Its lowercase hex SHA-256 must appear
            // in the local receipt next to that session.
            var stored = Directory.GetFiles(received).Single();
            var session = Path.GetFileNameWithoutExtension(stored);
            var report = JsonUtility.FromJson<TesterAutoUpload.Payload>(File.ReadAllText(stored));
            // buildId is the stamp with ascent-win-test- in front, and cleanExit is true after the
            // pause-quit smoke exits with code 0.
            Assert.Equal(("ascent-win-test-" + id, "WindowsPlayer", true), (report.buildId, report.platform, report.cleanExit));
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(stored))).ToLowerInvariant();
            var receipt = File.ReadAllText(Path.Combine(reports, "AutoReceiptV1.txt"));
            Assert.Contains("\nSession: " + session + "\nSHA256: " + digest + "\n", receipt);
            Assert.True(File.Exists(Path.Combine(reports, "session-" + session + ".json")));
            // The pending folder is left empty after a successful upload.
            Assert.Empty(Directory.GetFiles(Path.Combine(reports, "AutoPendingV1")));
        }

        [Fact]
        public void AReportThatCannotReachItsEndpointStaysPendingAndAnInvalidOneIsNeverQueued()
        {
            using var sink = new LoopbackSink();
            // The process-wide default proxy is swapped for the sink and restored in finally.
            var proxy = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy(sink.Address);
            // The uploader is rooted in this fact's folder, where its pending and receipt files
            // are looked for.
            var upload = new TesterAutoUpload(folder);
            try
            {
                var report = new TesterDiagnostics.Report
                {
                    session = Guid.NewGuid().ToString("N"), launchId = "", buildId = "synthetic-preflight", updatedUtc = DateTime.UtcNow.ToString("O"),
                    platform = "Synthetic", phase = "Expedition", role = "Bram", width = 1920, height = 1080, seed = 7, wave = 2,
                    issues = new[] { new TesterDiagnostics.Issue { category = "Warning", method = "external-or-unavailable", count = 1 } },
                };
                upload.Queue(report);
                var deadline = DateTime.UtcNow.AddSeconds(15);
                // Polls for up to 15 seconds until the status turns to the offline one.
                while (upload.Status != "AUTO REPORT: OFFLINE / RETRY QUEUED" && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(50);
                }
                Assert.Equal("AUTO REPORT: OFFLINE / RETRY QUEUED", upload.Status);
                Assert.NotEmpty(sink.Requests);
                // Every request that reaches the sink is an HTTPS CONNECT to the report host on
                // port 443. The sink never answers, so the upload fails and the report is queued
                // for retry.
                Assert.All(sink.Requests, request => Assert.StartsWith("CONNECT reports.example:443 ", request));
                Assert.True(File.Exists(Path.Combine(folder, "AutoPendingV1", report.session + ".json")));
                Assert.False(File.Exists(Path.Combine(folder, "AutoReceiptV1.txt")));

                // A path in a method name could carry the tester's files off the machine.
                report.session = Guid.NewGuid().ToString("N");
                report.issues[0].method = "/home/tester/secret";
                // A path-like method value makes queueing fail: the status says the local report
                // is kept, and no pending file is written for the new session.
                upload.Queue(report);
                Assert.Equal("AUTO REPORT: QUEUE FAILED | LOCAL REPORT KEPT", upload.Status);
                Assert.False(File.Exists(Path.Combine(folder, "AutoPendingV1", report.session + ".json")));
            }
            finally
            {
                // The uploader is stopped before the proxy is restored.
                upload.Stop();
                HttpClient.DefaultProxy = proxy;
            }
        }
    }
}
