/*
 * Counts live combat effects against caps read from the current quality profile, so lower-priority
 * effects are refused before critical ones lose room. Callers run TryAcquire before spawning an
 * effect and Release once for each true result when it ends. All counters are shared static state.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class CombatVfxBudget
    {
        static int activeCount;

        static int peakActiveCount;

        static int rejectedCount;

        static int criticalRejectedCount;

        public static int ActiveCount => activeCount;

        public static int PeakActiveCount => peakActiveCount;

        public static int RejectedCount => rejectedCount;

        public static int CriticalRejectedCount => criticalRejectedCount;

        public static bool TryAcquire(CombatVfxPriority priority = CombatVfxPriority.Standard)
        {
            CombatVfxQuality.Profile profile = CombatVfxQuality.Active;
            // Critical gets the full cap, Standard leaves the critical reserve free, and any other
            // priority leaves both reserves free: 96, 82 and 74 on Desktop, and 30, 22 and 17 on
            // Mobile.
            int limit = priority == CombatVfxPriority.Critical
                ? profile.MaxActiveEffects
                : priority == CombatVfxPriority.Standard
                    ? profile.MaxActiveEffects - profile.ReservedCriticalEffects
                    : profile.MaxActiveEffects - profile.ReservedCriticalEffects - profile.ReservedStandardEffects;
            if (activeCount >= limit)
            {
                rejectedCount++;
                if (priority == CombatVfxPriority.Critical)
                    criticalRejectedCount++;
                return false;
            }

            activeCount++;
            if (activeCount > peakActiveCount)
                peakActiveCount = activeCount;
            return true;
        }

        public static void Release()
        {
            if (activeCount > 0)
                activeCount--;
        }
    }
}
