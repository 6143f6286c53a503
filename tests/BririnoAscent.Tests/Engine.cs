using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bririno.Ascent.Tests
{
    /// <summary>Runs the engine stand-in's frames in-process; every test starts from a clean engine.</summary>
    public abstract class EngineTest : IDisposable
    {
        static EngineTest()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ascent-tests-" + Environment.ProcessId);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
        }

        protected EngineTest()
        {
            EngineLoop.Reset();
        }

        public void Dispose()
        {
            EngineLoop.Reset();
        }

        /// <summary>Runs frames until the condition holds; fails after the given number.</summary>
        protected static void RunUntil(Func<bool> condition, int maxFrames = 600)
        {
            for (int frame = 0; frame < maxFrames && !condition(); frame++)
            {
                EngineLoop.RunFrame();
            }
            Assert.True(condition(), "condition not met within " + maxFrames + " frames");
        }

        /// <summary>
        /// Runs frames paced at 60 a second, as the player does, until the condition holds; for waits
        /// the game measures on the real clock. Fails after the given real seconds.
        /// </summary>
        protected static void RunPaced(Func<bool> condition, double seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 0; !condition() && clock.Elapsed.TotalSeconds < seconds; frame++)
            {
                EngineLoop.RunFrame();
                var ahead = TimeSpan.FromSeconds((frame + 1) / 60.0) - clock.Elapsed;
                if (ahead > TimeSpan.Zero)
                {
                    System.Threading.Thread.Sleep(ahead);
                }
            }
            Assert.True(condition(), "condition not met within " + seconds + " s");
        }

        /// <summary>Runs a game coroutine on a host behaviour until it ends.</summary>
        protected static void RunRoutine(IEnumerator routine, int maxFrames = 600)
        {
            bool done = false;
            var host = new GameObject("TEST_HOST").AddComponent<Host>();
            host.StartCoroutine(Wrap(routine, () => done = true));
            RunUntil(() => done, maxFrames);
        }

        private static IEnumerator Wrap(IEnumerator routine, Action finished)
        {
            yield return routine;
            finished();
        }

        private sealed class Host : MonoBehaviour
        {
        }
    }
}
