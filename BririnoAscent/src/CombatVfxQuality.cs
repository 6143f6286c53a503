/*
 * Supplies effect caps and scaling factors for two fixed tiers and picks one on every read.
 * CombatVfxBudget's lowest priority gets the cap minus both reserves, 17 on Mobile and 74 on
 * Desktop, so the reserves together must stay below the cap or that priority is always refused.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class CombatVfxQuality
    {
        /// <summary>
        /// Arguments in order: name, cap, critical reserve, standard reserve, burst density,
        /// lifetime scale, impact scale, secondary rings.
        /// </summary>
        static readonly Profile Mobile = new Profile("Mobile", 30, 8, 5,
            0.65f, 0.72f, 0.86f, false);
        static readonly Profile Desktop = new Profile("Desktop", 96, 14, 8,
            1.45f, 1.08f, 1.08f, true);

        public readonly struct Profile
        {
            public readonly string Name;

            public readonly int MaxActiveEffects;

            public readonly int ReservedCriticalEffects;

            public readonly int ReservedStandardEffects;

            public readonly float BurstDensity;

            public readonly float LifetimeScale;

            public readonly float ImpactScale;

            public readonly bool SecondaryRings;

            public Profile(string name, int maxActiveEffects,
                int reservedCriticalEffects, int reservedStandardEffects,
                float burstDensity, float lifetimeScale, float impactScale,
                bool secondaryRings)
            {
                Name = name;
                MaxActiveEffects = maxActiveEffects;
                ReservedCriticalEffects = reservedCriticalEffects;
                ReservedStandardEffects = reservedStandardEffects;
                BurstDensity = burstDensity;
                LifetimeScale = lifetimeScale;
                ImpactScale = impactScale;
                SecondaryRings = secondaryRings;
            }
        }

        /// <summary>
        /// Quality level 2 or lower picks Mobile even off mobile platforms, and the choice can
        /// change between calls.
        /// </summary>
        public static Profile Active =>
            Application.isMobilePlatform || QualitySettings.GetQualityLevel() <= 2
                ? Mobile : Desktop;
    }
}
