/*
 * Starts the asynchronous warm-up of a prebuilt GraphicsStateCollection that matches the running
 * platform and graphics API, hosting it on a persistent GameObject whose Update polls the job and
 * logs results. Begin is the entry point and does nothing while an instance is active.
 * Command-line flags can instead record a trace saved to persistentDataPath on quit, skip warm-up,
 * or sample boot frames and then quit. Trace mode loads no collection, so no warm-up is scheduled.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    /// <summary>Warms up the recorded graphics state collection for the current device once at startup.</summary>
    public sealed class GraphicsStateWarmup : MonoBehaviour
    {
        public const string ResourceFolder = "GraphicsStates";
        public const string TraceFolder = "GraphicsStateTrace";
        public const string FileExtension = ".graphicsstate";
        public static GraphicsStateWarmup Active { get; private set; }
        public bool Scheduled { get; private set; }
        public bool Completed { get; private set; }
        GraphicsStateCollection collection;
        Unity.Jobs.JobHandle handle;
        float startedAt;
        /// <summary>
        /// Produces names like "Ascent-Android-Vulkan" from the enum names; both the resource
        /// lookup and the trace file use it.
        /// </summary>
        public static string CollectionName(RuntimePlatform platform, GraphicsDeviceType api)
        { return string.Format("Ascent-{0}-{1}", platform, api); }
        public static void Begin()
        {
            if (Active != null)
                return;
            GraphicsStateCollection graphicsStateCollection = null;
            // The trace flag takes precedence over skip, and in either case no collection is
            // loaded.
            if (DevelopmentTraceRequested)
                DevelopmentBeginTrace();
            else if (DevelopmentSkipRequested)
                Debug.Log("[GraphicsStateWarmup] skipped=True reason=development-flag");
            else
                graphicsStateCollection = LoadForCurrentDevice();
            // With no collection, a host object is created only when boot-frame sampling is
            // requested.
            if (graphicsStateCollection == null && !DevelopmentBootFramesRequested) return;
            GameObject gameObject = new GameObject("GRAPHICS_STATE_WARMUP");
            GraphicsStateWarmup warmup = gameObject.AddComponent<GraphicsStateWarmup>();
            // Keeps the host alive across scene loads so polling and the boot-frame coroutine
            // continue.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            Active = warmup;
            if (graphicsStateCollection != null) warmup.Schedule(graphicsStateCollection);
        }
        static GraphicsStateCollection LoadForCurrentDevice()
        {
            GraphicsStateCollection loaded = Resources.Load<GraphicsStateCollection>(ResourceFolder + "/" + CollectionName(Application.platform, SystemInfo.graphicsDeviceType));
            // A found asset is rejected if its recorded API or platform differs from the running
            // device.
            return loaded != null && loaded.graphicsDeviceType == SystemInfo.graphicsDeviceType && loaded.runtimePlatform == Application.platform
                ? loaded : null;
        }
        void Schedule(GraphicsStateCollection loaded)
        {
            collection = loaded;
            startedAt = Time.realtimeSinceStartup;
            handle = collection.WarmUp();
            Scheduled = true;
            Debug.Log(string.Format("[GraphicsStateWarmup] scheduled collection={0} variants={1} states={2} quality={3}",
                collection.name, collection.variantCount, collection.totalGraphicsStateCount, collection.qualityLevelName));
        }
        void Update()
        {
            // Polled each frame; Complete is called only once the handle reports finished.
            if (Completed || !Scheduled || !handle.IsCompleted) return;
            handle.Complete();
            Completed = true;
            Debug.Log(string.Format("[GraphicsStateWarmup] completed collection={0} warmedStates={1}/{2} warmedUp={3} seconds={4:F3}",
                collection.name, collection.completedWarmupCount, collection.totalGraphicsStateCount,
                collection.isWarmedUp, Time.realtimeSinceStartup - startedAt));
            // Disabling stops Update, since the work is done.
            enabled = false;
        }
        void OnDestroy()
        {
            // Waits for any unfinished warm-up before this component goes away.
            if (Scheduled && !Completed) handle.Complete();
            if (Active == this) Active = null;
        }
        internal static bool DevelopmentTraceRequested
        { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentTraceGraphicsStates") >= 0; } }
        internal static bool DevelopmentSkipRequested
        { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSkipGraphicsStateWarmup") >= 0; } }
        internal static bool DevelopmentBootFramesRequested
        { get { return Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentWarmupBootFrames")>=0; } }
        System.Collections.IEnumerator Start()
        {
            // Runs only with the boot-frames flag: measures "boot-select-warmup", logs the warm-up
            // state, waits one more frame and quits with exit code 0.
            if(!DevelopmentBootFramesRequested) yield break; bool done=false; yield return FramePerformanceSampler.Measure("boot-select-warmup",6f,_=>done=true); while(!done)yield return null; Debug.Log("[GraphicsStateWarmup] bootFrames scheduled="+Scheduled+" completed="+Completed+" skipped="+DevelopmentSkipRequested); yield return null; Application.Quit(0);
        }
        static GraphicsStateCollection trace;
        static string tracePath;
        /// <summary>
        /// Resumes from an existing trace file when it loads, so states from earlier runs
        /// accumulate; the save is hooked to application quit.
        /// </summary>
        static void DevelopmentBeginTrace()
        {
            string directory = System.IO.Path.Combine(Application.persistentDataPath, TraceFolder);
            System.IO.Directory.CreateDirectory(directory);
            tracePath = System.IO.Path.Combine(directory, CollectionName(Application.platform, SystemInfo.graphicsDeviceType) + FileExtension);
            trace = new GraphicsStateCollection();
            bool resumed = System.IO.File.Exists(tracePath) && trace.LoadFromFile(tracePath);
            bool started = trace.BeginTrace();
            Debug.Log("[GraphicsStateTrace] started=" + started + " resumed=" + resumed + " variants=" + trace.variantCount + " states=" + trace.totalGraphicsStateCount + " path=" + tracePath);
            Application.quitting += DevelopmentSaveTrace;
        }
        static void DevelopmentSaveTrace()
        {
            // Trace is nulled after saving, so a repeated quit event does nothing.
            if (trace == null) return;
            trace.EndTrace();
            bool saved = trace.SaveToFile(tracePath);
            Debug.Log("[GraphicsStateTrace] saved=" + saved + " variants=" + trace.variantCount + " states=" + trace.totalGraphicsStateCount + " api=" + trace.graphicsDeviceType + " platform=" + trace.runtimePlatform + " quality=" + trace.qualityLevelName + " path=" + tracePath);
            trace = null;
        }
    }
}
