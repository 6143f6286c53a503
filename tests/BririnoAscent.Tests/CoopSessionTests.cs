/*
 * Exercises the game's co-op networking. In-process tests run the player's Start on this test
 * folder so that NetworkSessionLauncher.Active is set, then wait with RunUntil and check the
 * launcher, NetworkManager and platform state. Out-of-process tests start the built player program
 * with flags through PlayerProcess and judge it by its exit code and printed lines. The relay test
 * also runs a RelayServer in this process on a port freed just before, and the voice test feeds
 * raw packets to a VoiceRing directly. PlayerProcess gathers both output streams under one lock
 * and kills the process tree when disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Bririno.Ascent.Tests
{
    /// <summary>Co-op sessions through the game's own launcher, built by the player's start in this process.</summary>
    public sealed class CoopSessionTests : EngineTest
    {
        /// <summary>
        /// Clears STEAM_APPID for this process and installs the local platform service before Start
        /// invokes the load methods, so the platform is already in place when they run; the assert
        /// fails the test if Start left no active launcher.
        /// </summary>
        private static NetworkSessionLauncher StartGame()
        {
            Environment.SetEnvironmentVariable("STEAM_APPID", null);
            PlatformServices.Install(new LocalPlatformService());
            UnityPlayer.Player.Start(AppContext.BaseDirectory);
            Assert.NotNull(NetworkSessionLauncher.Active);
            return NetworkSessionLauncher.Active;
        }

        [Fact]
        public void HostingSpawnsTheHostsPlayerFromThePrefab()
        {
            var launcher = StartGame();
            Assert.True(launcher.PlayerPrefabReady);

            launcher.StartHost();
            // The null-conditional keeps the condition false, rather than throwing, while
            // LocalClient is still null before the host's own client exists.
            RunUntil(() => NetworkManager.Singleton.LocalClient?.PlayerObject != null, 60);

            var player = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<CoopNetworkPlayer>();
            Assert.True(launcher.IsHost);
            Assert.Equal(1, launcher.ConnectedPlayers);
            Assert.True(player.IsSpawned && player.IsOwner);
            Assert.Contains(player, CoopNetworkPlayer.ActivePlayers);
            Assert.NotNull(player.PresentationVisual);
            // The prefab itself stays out of the scene: the spawned copy is the only player there.
            Assert.Single(UnityEngine.Object.FindObjectsByType<CoopNetworkPlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Assert.True(NetworkExpeditionState.Active != null && NetworkExpeditionState.Active.IsSpawned);
            Assert.True(PlatformServices.Current.CurrentLobby.IsValid);
        }

        [Fact]
        public void JoiningAnAddressWhereNoHostListensIsRefusedAndRetriedUntilTheUserLeaves()
        {
            var launcher = StartGame();
            // This test starts no host, so nothing listens on this loopback port and the
            // connection attempt is refused.
            launcher.SetClientAddress("127.0.0.1:7777");
            launcher.StartClient();
            RunUntil(() => launcher.UnexpectedDisconnectCount > 0, 60);
            Assert.Equal("Connection refused: no server is listening at 127.0.0.1:7777.", launcher.LastDisconnectReason);
            // After the refusal the launcher has stopped its session but keeps retrying, and
            // NetworkManager has no local client left.
            Assert.False(launcher.IsRunning);
            Assert.True(launcher.IsReconnecting);
            Assert.Null(NetworkManager.Singleton.LocalClient);

            // The first retry goes to the same address after its wait, and is refused the same way.
            RunUntil(() => launcher.UnexpectedDisconnectCount == 2, 120);
            Assert.Equal("Connection refused: no server is listening at 127.0.0.1:7777.", launcher.LastDisconnectReason);

            // LeaveSession returns true and ends the retries; the count still being 2 once the
            // game reports leaving shows no further attempt was made during those frames.
            Assert.True(launcher.LeaveSession());
            Assert.False(launcher.IsReconnecting);
            RunUntil(() => UnityEngine.Object.FindFirstObjectByType<AscentGame>().LastRoomEffect == "LEFT NETWORK SESSION", 10);
            Assert.Equal(2, launcher.UnexpectedDisconnectCount);
        }

        [Fact]
        public void JoiningByLobbyCodeUsesTheLobbysAddressOnlyWhenTheLobbyIsCompatible()
        {
            var launcher = StartGame();
            // Another session on this device publishes its lobby; the local platform shares it through the preferences.
            var other = new LocalPlatformService();
            Assert.True(other.TryCreateLobby(3, "127.0.0.1:7788", out PlatformLobby lobby));
            // The two attempts differ only in the metadata's second value, so that value alone
            // decides the protocol refusal; version, difficulty and state stay the same.
            Assert.True(other.TryUpdateLobbyMetadata(new PlatformLobbyMetadata(Application.version, 68, ExpeditionDifficultyId.Standard, 1, PlatformLobbyState.Open), out _));

            // The code is given lower-cased, so the lookup has to ignore case, while the joined
            // lobby's Id is later compared in its original form.
            launcher.SetClientAddress(lobby.Id.ToLowerInvariant());
            launcher.StartClient();
            // The refusal happens inside StartClient itself: no frame runs between the call and
            // these checks, and no lobby is joined.
            Assert.False(launcher.IsRunning);
            Assert.Equal("NETWORK PROTOCOL DOES NOT MATCH", launcher.SessionNotice);
            Assert.False(PlatformServices.Current.CurrentLobby.IsValid);

            Assert.True(other.TryUpdateLobbyMetadata(new PlatformLobbyMetadata(Application.version, 69, ExpeditionDifficultyId.Standard, 1, PlatformLobbyState.Open), out _));
            launcher.StartClient();
            Assert.True(launcher.IsClient);
            Assert.Equal(lobby.Id, PlatformServices.Current.CurrentLobby.Id);
            RunUntil(() => launcher.UnexpectedDisconnectCount > 0, 60);
            Assert.Equal("Connection refused: no server is listening at 127.0.0.1:7788.", launcher.LastDisconnectReason);
        }

        [Fact]
        public void AHostAndAGuestProcessMeetInAPrivateRelayRoomOnThisMachine()
        {
            // Binding port 0 makes the OS pick a free loopback port; the listener is stopped at
            // once so the relay can bind that same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string hostData = Directory.CreateTempSubdirectory("ascent-relay-host-").FullName;
            // Nested usings end in reverse order, so the host process is ended while the relay is
            // still running.
            using (var relay = new CoopRelay.RelayServer(port))
            using (var host = new PlayerProcess(hostData, "-ascentInternetSmoke=host", "-ascentRelayLoopbackPort=" + port))
            {
                // WaitFor gives false if the host exits or 60 seconds pass before the line
                // appears; the collected output becomes the failure message.
                Assert.True(host.WaitFor("[PrivateCoopSmoke] HOST_READY", 60), host.Output);
                Assert.Equal(1, relay.RoomCount);
                // The room code is read from the host's own data folder, which PlayerProcess hands
                // it as UNITY_PERSISTENT_DATA_PATH; it must be exactly 24 lowercase hex digits.
                string room = File.ReadAllText(Path.Combine(hostData, "DevelopmentProfiles", "private-coop-smoke", "room.txt"));
                Assert.Matches("^[0-9a-f]{24}$", room);

                using (var guest = new PlayerProcess(Directory.CreateTempSubdirectory("ascent-relay-guest-").FullName,
                    "-ascentInternetSmoke=guest", "-ascentInternetRoom=" + room, "-ascentNetworkClientId=guest", "-ascentRelayLoopbackPort=" + port))
                {
                    // The guest's connection request crosses the relay, the host approves it, both see both players
                    // spawned, and each hears the other's voice.
                    Assert.Equal(0, guest.WaitForExit(120));
                    // The host is awaited only after the guest has exited, with its own shorter
                    // limit; both must exit with code 0.
                    Assert.Equal(0, host.WaitForExit(30));
                    Assert.Contains("Network player approved: slot 2/3", host.Output);
                    Assert.Contains("[PrivateCoopSmoke] PASS twoPlayers=True", host.Output);
                    Assert.Contains("[PrivateCoopSmoke] PASS twoPlayers=True", guest.Output);
                }
            }
        }

        [Fact]
        public void AGuestJoinsAHostByAddressAndBothPlayTheSpecialistFightAndVote()
        {
            using (var host = new PlayerProcess(Directory.CreateTempSubdirectory("ascent-coop-host-").FullName, "-ascentNetworkSpecialistHostSmoke"))
            {
                // The guest is started only once the host has reported approving its own player in
                // slot 1.
                Assert.True(host.WaitFor("Network player approved: slot 1/3, SPECIALIST HOST", 60), host.Output);
                using (var guest = new PlayerProcess(Directory.CreateTempSubdirectory("ascent-coop-guest-").FullName,
                    "-ascentNetworkSpecialistClientSmoke", "-ascentNetworkAddress=127.0.0.1:7777"))
                {
                    // The guest's vote reaches the host as an RPC; the specialists, their phases and the
                    // vote's result reach the guest as spawns and network variables.
                    Assert.Equal(0, guest.WaitForExit(90));
                    Assert.Equal(0, host.WaitForExit(30));
                    // The .* skips whatever the smoke prints between the join flag and the vote
                    // summary; host and guest report the votes in different forms.
                    Assert.Matches(@"\[NetworkSpecialistHostSmoke\] joined=True .* votes=3/applied:2", host.Output);
                    Assert.Matches(@"\[NetworkSpecialistClientSmoke\] joined=True .* votes=3/3/applied:2", guest.Output);
                }
            }
        }

        [Fact]
        public void AHostRecoveredFromAMigrationRestoresTheBossRunesInFlight()
        {
            using (var host = new PlayerProcess(Directory.CreateTempSubdirectory("ascent-recovery-").FullName, "-ascentNetworkRuneMigrationStateHostSmoke"))
            {
                // A single player process runs the recovery scenario on its own; exit code 0 and a
                // restored count of 2/2 are both required.
                Assert.Equal(0, host.WaitForExit(60));
                Assert.Contains("[NetworkRuneMigrationStateHostSmoke] valid=True", host.Output);
                Assert.Contains("activeRestored=2/2", host.Output);
            }
        }

        [Fact]
        public void ReceivedVoiceIsDecodedInOrderAndAnOverfullRingStartsAfresh()
        {
            var ring = new PrivateVoiceChat.VoiceRing();
            // A packet is 642 bytes: byte 0 is set by the test and the bytes from index 2 hold
            // little-endian 16-bit samples, so each carries 640 / 2 = 320 samples.
            var packet = new byte[642];
            packet[0] = 4;
            packet[2] = 0x00;
            packet[3] = 0x40;
            packet[4] = 0x00;
            packet[5] = 0xC0;
            var silence = new byte[642];
            silence[0] = 4;
            ring.Push(packet);
            ring.Push(silence);
            // Two pushes of 320 samples each; the all-zero silence packet is buffered like any
            // other.
            Assert.Equal(640, ring.Buffered);

            var mixed = new float[3];
            // Mixing into 3 floats consumes 3 samples in order, leaving 640 - 3 = 637.
            ring.Mix(mixed);
            // Little-endian 16-bit samples: 0x4000 is half scale, 0xC000 minus half.
            Assert.Equal(new[] { 0.5f, -0.5f, 0f }, mixed);
            Assert.Equal(637, ring.Buffered);

            packet[0] = 2;
            // With byte 0 set to 2 instead of 4 the packet adds no samples.
            ring.Push(packet);
            Assert.Equal(637, ring.Buffered);
            packet[0] = 4;
            for (int frame = 0; frame < 8; frame++)
            {
                // Eight more packets bring the count to 637 + 8 × 320 = 3197, just under capacity.
                ring.Push(packet);
            }
            Assert.Equal(3197, ring.Buffered);
            // The ring holds 3200 samples: a frame that does not fit empties it first, so only the newest is left.
            ring.Push(packet);
            // Worked out: 3197 + 320 = 3517 exceeds 3200, so the ring is emptied and holds only
            // the 320 samples of this last packet.
            Assert.Equal(320, ring.Buffered);
        }

        /// <summary>The player program started with flags; its output is collected and it is killed when disposed.</summary>
        private sealed class PlayerProcess : IDisposable
        {
            private readonly Process process;
            /// <summary>
            /// Written from the output and error event handlers on other threads and read from the
            /// test thread, so every access locks on the builder itself.
            /// </summary>
            private readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

            /// <summary>
            /// Walks up from the test's base directory to the folder holding BririnoAscent.slnx;
            /// the trailing separator is trimmed first because GetDirectoryName of a path ending in
            /// one returns that same folder.
            /// </summary>
            public PlayerProcess(string dataPath, params string[] flags)
            {
                string root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "BririnoAscent.slnx")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                }
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
                // The player is run as the Debug net10.0 build under stubs/UnityPlayer, so that
                // build must exist before these tests run; -batchmode goes ahead of the test's
                // flags.
                start.ArgumentList.Add(Path.Combine(root, "stubs", "UnityPlayer", "bin", "Debug", "net10.0", "UnityPlayer.dll"));
                start.ArgumentList.Add("-batchmode");
                foreach (string flag in flags)
                {
                    start.ArgumentList.Add(flag);
                }
                // Each process gets the data folder chosen by the test, so host and guest keep
                // separate files; STEAM_APPID is removed from the child's environment only.
                start.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataPath;
                start.Environment.Remove("STEAM_APPID");
                process = new Process { StartInfo = start };
                // Lines from stdout and stderr go to the same buffer in arrival order; the null
                // Data sent at end of stream is dropped by Append.
                process.OutputDataReceived += (_, line) => Append(line.Data);
                process.ErrorDataReceived += (_, line) => Append(line.Data);
                process.Start();
                // Asynchronous reading can only begin after Start; without these calls the
                // handlers never fire.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public string Output
            {
                get
                {
                    lock (output)
                    {
                        return output.ToString();
                    }
                }
            }

            public int WaitForExit(int seconds)
            {
                // The timed wait fails the test with the output so far; the untimed wait after it
                // returns once the redirected streams have been read to their end, so Output is
                // complete when the exit code is returned.
                Assert.True(process.WaitForExit(seconds * 1000), "the player did not quit within " + seconds + " s:\n" + Output);
                process.WaitForExit();
                return process.ExitCode;
            }

            public bool WaitFor(string line, int seconds)
            {
                // Polls every 100 ms and stops early once the process has exited; the final check
                // still counts a line printed just before exit.
                var clock = Stopwatch.StartNew();
                while (!Output.Contains(line) && !process.HasExited && clock.Elapsed.TotalSeconds < seconds)
                {
                    Thread.Sleep(100);
                }
                return Output.Contains(line);
            }

            public void Dispose()
            {
                if (!process.HasExited)
                {
                    // Kill(true) ends the whole process tree; the bounded wait then allows up to
                    // 10 s before the handle is released.
                    process.Kill(true);
                }
                process.WaitForExit(10000);
                process.Dispose();
            }

            private void Append(string line)
            {
                if (line == null)
                {
                    return;
                }
                lock (output)
                {
                    output.AppendLine(line);
                }
            }
        }
    }
}
