// Stand-in for the Unity engine (UnityEngine.Profiling): Profiler samples (timed like Unity.Profiling markers) and the managed memory figures from the GC.
using System;
using System.Collections.Generic;
using Unity.Profiling;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        [ThreadStatic]
        private static Stack<int> open;

        public static bool enabled { get; set; }

        public static void BeginSample(string name)
        {
            var id = ProfilerStats.Register(ProfilerCategory.Scripts, name);
            (open ??= new Stack<int>()).Push(id);
            ProfilerStats.Begin(id);
        }

        public static void EndSample()
        {
            if (open == null || open.Count == 0)
            {
                return;
            }
            ProfilerStats.End(open.Pop());
        }

        /// <summary>
        /// These memory figures come from the .NET GC, not from Unity's allocator, so allocated and
        /// Mono-used give the same value.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);

        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;

        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);

        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}
