// Stand-in for Unity's profiling API (Unity.Profiling): markers time the code they wrap on the real clock; recorders read the last frame's totals and the GC figures.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory : IEquatable<ProfilerCategory>
    {
        private readonly string categoryName;

        public ProfilerCategory(string name)
        {
            categoryName = name;
        }

        public string Name => categoryName ?? "Other";

        public static ProfilerCategory Render => new ProfilerCategory("Render");

        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");

        public static ProfilerCategory Gui => new ProfilerCategory("GUI");

        public static ProfilerCategory Physics => new ProfilerCategory("Physics");

        public static ProfilerCategory Animation => new ProfilerCategory("Animation");

        public static ProfilerCategory Memory => new ProfilerCategory("Memory");

        public static ProfilerCategory Internal => new ProfilerCategory("Internal");

        public bool Equals(ProfilerCategory other) => Name == other.Name;

        public override bool Equals(object obj) => obj is ProfilerCategory other && Equals(other);

        public override int GetHashCode() => Name.GetHashCode();

        public override string ToString() => Name;

        public static bool operator ==(ProfilerCategory a, ProfilerCategory b) => a.Equals(b);

        public static bool operator !=(ProfilerCategory a, ProfilerCategory b) => !a.Equals(b);
    }

    public readonly struct ProfilerMarker
    {
        private readonly int statId;

        public ProfilerMarker(string name) : this(new ProfilerCategory("Scripts"), name)
        {
        }

        public ProfilerMarker(ProfilerCategory category, string name)
        {
            statId = ProfilerStats.Register(category, name);
        }

        public void Begin() => ProfilerStats.Begin(statId);

        /// <summary>
        /// The context object is ignored in this stub, so this times the same as Begin(). Unity
        /// attaches the object to the sample.
        /// </summary>
        public void Begin(UnityEngine.Object contextUnityObject) => ProfilerStats.Begin(statId);

        public void End() => ProfilerStats.End(statId);

        public AutoScope Auto() => new AutoScope(statId);

        public readonly struct AutoScope : IDisposable
        {
            private readonly int statId;
            private readonly long started;

            internal AutoScope(int statId)
            {
                this.statId = statId;
                started = Stopwatch.GetTimestamp();
            }

            public void Dispose()
            {
                if (statId != 0)
                {
                    ProfilerStats.AddTicks(statId, Stopwatch.GetTimestamp() - started);
                }
            }
        }
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame,
    }

    /// <summary>Reads one statistic: the last finished frame's total (nanoseconds for markers, bytes for memory counters).</summary>
    public struct ProfilerRecorder : IDisposable
    {
        private static int lastRecorderId;
        private static readonly HashSet<int> running = new HashSet<int>();
        private readonly int recorderId;
        private readonly int statId;

        /// <summary>
        /// In this stub capacity is ignored, and StartImmediately is the only option that has any
        /// effect. The recorder keeps no sample history, only the statistic's total for the last
        /// finished frame. Unity holds up to capacity samples and honours the other flags, such as
        /// CollectOnlyOnCurrentThread.
        /// </summary>
        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            recorderId = Interlocked.Increment(ref lastRecorderId);
            statId = ProfilerStats.Register(category, statName);
            lock (running)
            {
                if ((options & ProfilerRecorderOptions.StartImmediately) != 0)
                {
                    running.Add(recorderId);
                }
            }
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            var recorder = new ProfilerRecorder(category, statName, capacity, options);
            recorder.Start();
            return recorder;
        }

        public bool Valid
        {
            get
            {
                lock (running)
                {
                    return recorderId != 0 && statId != 0 && !disposedIds.Contains(recorderId);
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                lock (running)
                {
                    return running.Contains(recorderId);
                }
            }
        }

        public long LastValue => IsRunning ? ProfilerStats.LastValue(statId) : 0L;

        public long CurrentValue => IsRunning ? ProfilerStats.CurrentValue(statId) : 0L;

        /// <summary>
        /// Count is at most 1 in this stub, because no samples are stored. In Unity it can reach
        /// the capacity.
        /// </summary>
        public int Count => IsRunning && ProfilerStats.HasSample(statId) ? 1 : 0;

        public void Start()
        {
            lock (running)
            {
                if (recorderId != 0 && !disposedIds.Contains(recorderId))
                {
                    running.Add(recorderId);
                }
            }
        }

        public void Stop()
        {
            lock (running)
            {
                running.Remove(recorderId);
            }
        }

        public void Dispose()
        {
            lock (running)
            {
                if (recorderId != 0)
                {
                    running.Remove(recorderId);
                    disposedIds.Add(recorderId);
                }
            }
        }

        private static readonly HashSet<int> disposedIds = new HashSet<int>();
    }

    /// <summary>The statistics the engine keeps: one per marker name, plus the engine's own phases and memory counters.</summary>
    internal static class ProfilerStats
    {
        private sealed class Stat
        {
            public string Name;
            public ProfilerCategory Category;
            public long Current;
            public long Last;
            public bool Sampled;
            public Func<long> Gauge;
        }

        private static readonly List<Stat> stats = new List<Stat> { null };
        private static readonly Dictionary<string, int> byName = new Dictionary<string, int>();
        [ThreadStatic]
        private static Dictionary<int, Stack<long>> openSamples;
        private static long lastAllocated = GC.GetTotalAllocatedBytes();
        private static TimeSpan lastPause = GC.GetTotalPauseDuration();
        private static long gcAllocatedInFrame;
        private static long gcPauseInFrame;

        static ProfilerStats()
        {
            AddGauge(ProfilerCategory.Memory, "GC Used Memory", () => GC.GetTotalMemory(false));
            AddGauge(ProfilerCategory.Memory, "GC Reserved Memory", () => GC.GetGCMemoryInfo().HeapSizeBytes);
            AddGauge(ProfilerCategory.Memory, "System Used Memory", () => Environment.WorkingSet);
            AddGauge(ProfilerCategory.Memory, "GC Allocated In Frame", () => gcAllocatedInFrame);
            AddGauge(ProfilerCategory.Memory, "GC.Collect", () => gcPauseInFrame);
            Register(ProfilerCategory.Internal, "PlayerLoop");
            Register(ProfilerCategory.Scripts, "BehaviourUpdate");
            Register(ProfilerCategory.Scripts, "FixedBehaviourUpdate");
            Register(ProfilerCategory.Scripts, "CoroutinesDelayedCalls");
            Register(ProfilerCategory.Scripts, "PreLateUpdate.ScriptRunBehaviourLateUpdate");
        }

        private static void AddGauge(ProfilerCategory category, string name, Func<long> gauge)
        {
            var id = Register(category, name);
            stats[id].Gauge = gauge;
        }

        internal static int Register(ProfilerCategory category, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            lock (stats)
            {
                if (byName.TryGetValue(name, out var id))
                {
                    return id;
                }
                stats.Add(new Stat { Name = name, Category = category });
                id = stats.Count - 1;
                byName.Add(name, id);
                return id;
            }
        }

        internal static void AddTicks(string name, long ticks)
        {
            int id;
            lock (stats)
            {
                byName.TryGetValue(name, out id);
            }
            AddTicks(id, ticks);
        }

        internal static void AddTicks(int id, long ticks)
        {
            if (id <= 0)
            {
                return;
            }
            var nanoseconds = (long)(ticks * (1e9 / Stopwatch.Frequency));
            Stat stat;
            lock (stats)
            {
                stat = stats[id];
            }
            Interlocked.Add(ref stat.Current, nanoseconds);
            stat.Sampled = true;
        }

        internal static void Begin(int id)
        {
            if (id <= 0)
            {
                return;
            }
            openSamples ??= new Dictionary<int, Stack<long>>();
            if (!openSamples.TryGetValue(id, out var stack))
            {
                stack = new Stack<long>();
                openSamples.Add(id, stack);
            }
            stack.Push(Stopwatch.GetTimestamp());
        }

        internal static void End(int id)
        {
            if (id <= 0 || openSamples == null || !openSamples.TryGetValue(id, out var stack) || stack.Count == 0)
            {
                return;
            }
            AddTicks(id, Stopwatch.GetTimestamp() - stack.Pop());
        }

        /// <summary>Closes the frame: this frame's totals become the values recorders read.</summary>
        internal static void EndFrame()
        {
            var allocated = GC.GetTotalAllocatedBytes();
            gcAllocatedInFrame = allocated - lastAllocated;
            lastAllocated = allocated;
            var pause = GC.GetTotalPauseDuration();
            gcPauseInFrame = (long)((pause - lastPause).TotalMilliseconds * 1e6);
            lastPause = pause;
            lock (stats)
            {
                for (var i = 1; i < stats.Count; i++)
                {
                    var stat = stats[i];
                    if (stat.Gauge != null)
                    {
                        stat.Last = stat.Gauge();
                        stat.Sampled = true;
                    }
                    else
                    {
                        stat.Last = Interlocked.Exchange(ref stat.Current, 0L);
                    }
                }
            }
        }

        internal static long LastValue(int id)
        {
            lock (stats)
            {
                return id > 0 && id < stats.Count ? stats[id].Last : 0L;
            }
        }

        internal static long CurrentValue(int id)
        {
            lock (stats)
            {
                if (id <= 0 || id >= stats.Count)
                {
                    return 0L;
                }
                var stat = stats[id];
                return stat.Gauge != null ? stat.Gauge() : Interlocked.Read(ref stat.Current);
            }
        }

        internal static bool HasSample(int id)
        {
            lock (stats)
            {
                return id > 0 && id < stats.Count && stats[id].Sampled;
            }
        }

        internal static List<ProfilerRecorderHandle> Handles()
        {
            var handles = new List<ProfilerRecorderHandle>();
            lock (stats)
            {
                for (var i = 1; i < stats.Count; i++)
                {
                    handles.Add(new ProfilerRecorderHandle((ulong)i));
                }
            }
            return handles;
        }

        internal static ProfilerRecorderDescription Describe(int id)
        {
            lock (stats)
            {
                if (id <= 0 || id >= stats.Count)
                {
                    return default;
                }
                var stat = stats[id];
                return new ProfilerRecorderDescription(stat.Category, stat.Name);
            }
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderHandle
    {
        internal readonly ulong handle;

        internal ProfilerRecorderHandle(ulong handle)
        {
            this.handle = handle;
        }

        public bool Valid => handle != 0;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            outRecorderHandleList.AddRange(ProfilerStats.Handles());
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) => ProfilerStats.Describe((int)handle.handle);
    }

    public readonly struct ProfilerRecorderDescription
    {
        internal ProfilerRecorderDescription(ProfilerCategory category, string name)
        {
            Category = category;
            Name = name;
        }

        public ProfilerCategory Category { get; }

        public string Name { get; }
    }
}
