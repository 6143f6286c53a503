using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Bririno.Ascent.Tests
{
    /// <summary>The development probes, started through the player as their flags start them.</summary>
    public sealed class DevelopmentProbeTests
    {
        [Fact]
        public void ProbeFlagsEndThePlayerWithTheProbesOwnCodes()
        {
            var camera = Task.Run(() => RunPlayer("-ascentCameraVisibilitySmoke"));
            // The main visual smoke stops at its first failed check: the blockout hero has no
            // imported model, so no foot placement; it reports FAIL and quits with 1.
            var visual = Task.Run(() => RunPlayer("-ascentMainVisualSmoke"));
            var occlusion = Task.Run(() => RunPlayer("-ascentBossOcclusionVisualProbe", "-ascentRevivePromptSmoke"));

            Assert.Equal(0, camera.Result.code);
            Assert.Contains("[CameraVisibilitySmoke] characters=3", camera.Result.output);
            Assert.Equal(1, visual.Result.code);
            Assert.Contains("[MainVisualPlayerProbe] FAIL", visual.Result.output);
            Assert.Equal(0, occlusion.Result.code);
            Assert.Contains("[RevivePromptProbe] cases=8/8", occlusion.Result.output);
            foreach (var run in new[] { camera.Result, visual.Result, occlusion.Result })
                Assert.DoesNotContain("Exception", run.output);
        }

        [Fact]
        public void ResultFocusRecoveryFindsTheFallbackAfterEachChange()
        {
            // The result smoke fails on the missing hero portraits (exit 17), but its synthetic
            // focus checks run on the live result screen and must all hold.
            var result = RunPlayer("-ascentResultPresentationSmoke");

            Assert.Equal(17, result.code);
            Assert.Contains("[ResultFocusRecovery] synthetic=True checks=16 passed=True", result.output);
        }

        [Fact]
        public void WardenHeroLocatorSamplesEachActionAroundItsScreenCapture()
        {
            // Each boss action is sampled for 0.38 s of real time with a full-screen readback and
            // PNG encode inside the window; a slow engine leaves a single frame and fails (66).
            var result = RunPlayer("-ascentWardenHeroLocatorLodSmoke");

            Assert.Equal(0, result.code);
            Assert.Contains("BossPulse:frames=", result.output);
            Assert.DoesNotContain(":frames=1/", result.output);
        }

        [Fact]
        public void RoleResumeRescuesADownedCompanionInKeyboardAndGamepadRuns()
        {
            // Keyboard runs leave the switched companion injured, not downed; the resume step
            // must down one so the resumed party has a companion to rescue (about 60 s of frames).
            var result = RunPlayer("-ascentMainRoleResumeSmoke");

            Assert.Equal(0, result.code);
            Assert.Contains("[MainCombatPlayerProbe] PASS", result.output);
        }

        [Fact]
        public void OffscreenWarningStackCountsHudOverlapsWhereTheHudStands()
        {
            // Three threats off the right edge stack there; the bottom card sits beside the combat
            // status panel, which stands at the top left: no overlap where both are drawn.
            var result = RunPlayer("-ascentBossOcclusionVisualProbe", "-ascentOffscreenWarningStackSmoke",
                "-ascentBossOcclusionCapture");

            Assert.Equal(0, result.code);
            Assert.Contains("primed=True three=True two=True cleared=True", result.output);
        }

        private static (int code, string output) RunPlayer(params string[] flags)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "BririnoAscent.slnx"))) root = root.Parent;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", "UnityPlayer", "bin", "Debug", "net10.0", "UnityPlayer.dll"));
            start.ArgumentList.Add("-batchmode");
            foreach (var flag in flags) start.ArgumentList.Add(flag);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = Directory.CreateTempSubdirectory("ascent-probe-").FullName;
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(TimeSpan.FromSeconds(120)))
            {
                process.Kill(true);
                Assert.Fail("player with " + string.Join(" ", flags) + " did not quit within 120 s");
            }
            return (process.ExitCode, output.Result + error.Result);
        }
    }
}
