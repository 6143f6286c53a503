// Stand-in for the Unity player: the short program that plays the engine's part. It loads the game's
// assemblies beside it, calls their [RuntimeInitializeOnLoadMethod] methods in load-type order, then
// runs frames (paced to 60 a second, no window) until Application.Quit(code), and exits with that code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    public static class Player
    {
        private static readonly RuntimeInitializeLoadType[] LoadOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        public static int Main(string[] args)
        {
            Start(AppContext.BaseDirectory);
            // Frames keep to a schedule of 60 a second: Thread.Sleep counts whole milliseconds, so a
            // wait measured from each frame's own start would run the frames fast.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var frameTime = TimeSpan.FromSeconds(1.0 / 60.0);
            var next = TimeSpan.Zero;
            while (!EngineLoop.QuitRequested)
            {
                EngineLoop.RunFrame();
                next += frameTime;
                var wait = next - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    Thread.Sleep(wait);
                }
                else if (wait < -frameTime)
                {
                    next = clock.Elapsed;
                }
            }
            EngineLoop.Shutdown();
            return EngineLoop.ExitCode;
        }

        /// <summary>Loads the game assemblies in the folder and calls their load methods in order.</summary>
        public static void Start(string folder)
        {
            var engine = typeof(GameObject).Assembly.GetName().Name;
            var assemblies = new List<Assembly>();
            foreach (var path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(path);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                if (assembly.GetReferencedAssemblies().Any(a => a.Name == engine))
                {
                    assemblies.Add(assembly);
                }
            }
            var methods = assemblies
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.attribute != null)
                .ToList();
            foreach (var stage in LoadOrder)
            {
                foreach (var (method, _) in methods.Where(p => p.attribute.loadType == stage))
                {
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException);
                    }
                }
            }
        }
    }
}
