/*
 * Spawns short-lived combat feedback effects. Most public entry points first offer the effect to
 * AuthoredCombatVfx.TrySpawn, and only when that returns false do they build a procedural fallback
 * from primitive spheres, cylinders and capsules. Procedural pieces go through Create, which
 * checks CombatVfxBudget and reuses instances from three per-shape stacks. Configure then sets the
 * scale range, the velocity and a start time that may be advanced; Update plays the piece each
 * frame, and Release returns it to the budget and the pool. Static counters record outcomes, late
 * skips, seek applications and attenuation. Two proximity registries lower effect density where
 * effects crowd together.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Profiling;

namespace Bririno.Ascent
{
    /// <summary>
    /// Each instance drives one pooled primitive through a single scale-and-drift playback. The
    /// static members are shared by every instance and by the static spawning API.
    /// </summary>
    public class CombatVfx : MonoBehaviour
    {
        static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts,
            "CombatVfx.Update");
        /// <summary>
        /// Create and Release choose a stack by shape: Cylinder uses RingPool, Capsule uses
        /// SlashPool, and any other type uses SpherePool. An instance is always pushed back onto
        /// the stack that matches the shape recorded when it was created.
        /// </summary>
        static readonly Stack<CombatVfx> SpherePool = new Stack<CombatVfx>();
        static readonly Stack<CombatVfx> RingPool = new Stack<CombatVfx>();
        static readonly Stack<CombatVfx> SlashPool = new Stack<CombatVfx>();
        /// <summary>
        /// Entries leave this list only when a later RegisterRoleEffectExposure call finds them
        /// expired.
        /// </summary>
        static readonly List<RoleEffectPulse> RecentRoleEffects = new List<RoleEffectPulse>();
        /// <summary>
        /// Write cursor into RecentDeaths. It wraps modulo the array length, so the 33rd
        /// registration overwrites the oldest slot.
        /// </summary>
        static int nextDeath;
        /// <summary>
        /// A default slot has ExpiresAt 0 and is never counted, because RegisterDeathExposure
        /// requires ExpiresAt to be greater than the current time.
        /// </summary>
        static readonly RoleEffectPulse[] RecentDeaths = new RoleEffectPulse[32];
        /// <summary>
        /// When true, SurfaceDeath ignores the compact request and always takes the full death
        /// presentation.
        /// </summary>
        internal static bool DevelopmentLegacyDeathVfx;
        Vector3 startScale;
        Vector3 endScale;
        Vector3 velocity;
        float duration;
        float elapsed;
        /// <summary>
        /// Recorded once at creation so that Release can push the instance back onto the matching
        /// pool.
        /// </summary>
        PrimitiveType shape;
        Renderer cachedRenderer;
        /// <summary>
        /// Guards Release, so the budget slot and the pool push happen once per Create.
        /// </summary>
        bool isPlaying;
        /// <summary>
        /// Starts at 1 and is only ever lowered, to the smallest density RegisterRoleEffectExposure
        /// has returned.
        /// </summary>
        public static float MinimumRoleEffectExposure { get; private set; } = 1f;
        /// <summary>
        /// RoleImpact ORs in 1 &lt;&lt; (int)role, and NoxImpact ORs in the value 4.
        /// </summary>
        public static int RoleImpactMask { get; private set; }
        public static int RoleImpactEvents { get; private set; }
        public static int BossRuneHitResults { get; private set; }
        public static int BossRuneDodgeResults { get; private set; }
        public static int BossRuneInterceptResults { get; private set; }
        /// <summary>Elevated high-contrast form of the distinct single-presentation resource result; not a new budget.</summary>
        public static int BossRuneElevatedResults { get; private set; }
        public static float LastBossRuneResultPresentationAge { get; private set; }
        public static float MaximumBossRuneResultPresentationAge { get; private set; }
        /// <summary>
        /// Seeks applied by the most recent boss rune call: the change in the authored counter plus
        /// the change in the procedural counter across that call.
        /// </summary>
        public static int LastBossRuneVfxSeekApplications { get; private set; }
        public static float LastBossRuneVfxSeekError { get; private set; }
        public static int BossRuneLateResultsSkipped { get; private set; }
        internal static int DevelopmentCompactDeaths { get; private set; }
        internal static float DevelopmentLastDeathDensity { get; private set; }
        public static int SurvivalResultPresentations { get; private set; }
        public static float MaximumRoleEffectScale { get; private set; }
        public static int RoleEffectsClampedForReadability { get; private set; }
        public static int RoleEffectsExposureAttenuated { get; private set; }
        public static int PrismSweepSafeArrivalPresentations { get; private set; }
        public static Vector3 LastPrismSweepSafeArrivalPosition { get; private set; }
        public static int PrismSweepSafetyLostPresentations { get; private set; }
        public static Vector3 LastPrismSweepSafetyLostPosition { get; private set; }
        public static int SurvivalResultLatePresentationsSkipped { get; private set; }
        public static float LastSurvivalResultPresentationAge { get; private set; }
        public static float MaximumSurvivalResultPresentationAge { get; private set; }
        public static int LastSurvivalResultVfxSeekApplications { get; private set; }
        public static float LastSurvivalResultVfxSeekError { get; private set; }

        /// <summary>
        /// Clears the death ring, so the next RegisterDeathExposure call finds no neighbours and
        /// returns 1.
        /// </summary>
        internal static void DevelopmentResetDeathExposure()
        {
            System.Array.Clear(RecentDeaths, 0, RecentDeaths.Length);
            nextDeath = 0;
        }

        /// <summary>
        /// Shared by both registries: where an effect played and the time after which it no longer
        /// counts as nearby.
        /// </summary>
        readonly struct RoleEffectPulse
        {
            public readonly Vector3 Position;
            public readonly float ExpiresAt;
            public RoleEffectPulse(Vector3 position, float expiresAt)
            {
                Position = position;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// One shared presentation per network outcome. Dodge is immediately
        /// distinguishable from Nox reviving through a clear two-colour triple burst;
        /// both guards use the same defensive orange, and danger always remains red.
        /// </summary>
        public static bool SurvivalResult(NetworkSurvivalOutcome outcome,
            Vector3 ground, Vector3 center, Color roleColor, float presentationAge = 0f)
        {
            // Negative ages are clamped to zero before they reach the statistics or any spawn
            // call.
            presentationAge = Mathf.Max(0f, presentationAge);
            LastSurvivalResultPresentationAge = presentationAge;
            MaximumSurvivalResultPresentationAge = Mathf.Max(
                MaximumSurvivalResultPresentationAge, presentationAge);
            // Outcomes that arrive 0.95 s or more after the event are dropped. The age statistics
            // above are still updated for them, but SurvivalResultPresentations is not.
            if (presentationAge >= 0.95f)
            {
                SurvivalResultLatePresentationsSkipped++;
                LastSurvivalResultVfxSeekApplications = 0;
                return false;
            }

            // Snapshots both seek counters, so the difference taken afterwards counts only the
            // seeks caused by this call.
            int authoredSeek = AuthoredCombatVfx.PresentationSeekApplications;
            int proceduralSeek = proceduralPresentationSeekApplications;
            if (outcome == NetworkSurvivalOutcome.ReviveProtected)
            {
                // Shifts the role colour 55% toward white for the revive-protected ring and its
                // 5-count burst.
                Color guardian = Color.Lerp(roleColor, Color.white, 0.55f);
                Ring(ground, guardian, 1.4f, 0.20f, presentationAge, true, 1f, 1f, 1f);
                Burst(center, guardian, 5, 1.20f, 0.22f, presentationAge, true, 1f, 1f, 1f);
            }
            else if (outcome == NetworkSurvivalOutcome.Dodged)
            {
                Ring(ground, roleColor, 1.7f, 0.22f, presentationAge, true, 1f, 1f, 1f);
                Ring(ground, Color.white, 0.90f, 0.14f, presentationAge, true, 1f, 1f, 1f);
                Burst(center, Color.Lerp(roleColor, Color.white, 0.35f), 7, 1.45f,
                    0.22f, presentationAge, true, 1f, 1f, 1f);
                Impact(center, Color.white, 0.34f, 0.16f, presentationAge, true);
            }
            else
            {
                // Guarded and Shielded get an orange impact plus a ring and a burst. Every other
                // outcome falls through to a single red impact of size 0.52 with no ring.
                bool guard = outcome == NetworkSurvivalOutcome.Guarded
                    || outcome == NetworkSurvivalOutcome.Shielded;
                Color tone = guard
                    ? new Color(1f, 0.72f, 0.25f) : new Color(1f, 0.25f, 0.4f);
                Impact(center, tone, guard ? 0.40f : 0.52f, 0.16f, presentationAge, true);
                if (guard)
                {
                    Ring(ground, new Color(1f, 0.76f, 0.3f), 1.15f, 0.16f, presentationAge, true, 1f, 1f, 1f);
                    Burst(center, new Color(1f, 0.88f, 0.55f), 4, 1.15f,
                        0.22f, presentationAge, true, 1f, 1f, 1f);
                }
            }

            SurvivalResultPresentations++;
            LastSurvivalResultVfxSeekApplications =
                AuthoredCombatVfx.PresentationSeekApplications - authoredSeek
                + proceduralPresentationSeekApplications - proceduralSeek;
            // This is the authored system's current maximum error, not a change measured across
            // this call.
            LastSurvivalResultVfxSeekError = AuthoredCombatVfx.MaximumPresentationSeekError;
            return true;
        }

        public static void Impact(Vector3 position, Color color, float size = 0.55f,
            float lifetime = 0.16f, float presentationAge = 0f, bool critical = false)
        {
            var quality = CombatVfxQuality.Active;
            // The authored path receives the unscaled lifetime and is marked Critical only when
            // critical is set. The procedural sphere below always requests Critical priority.
            if (AuthoredCombatVfx.TrySpawn(CombatVfxSlot.Impact, position, Quaternion.identity,
                    Vector3.one * size * quality.ImpactScale, color, lifetime, presentationAge,
                    critical ? CombatVfxPriority.Critical : null)) return;
            CombatVfx vfx = Create(PrimitiveType.Sphere, "Impact Spark", position, color,
                CombatVfxPriority.Critical);
            // The sphere grows from size to 1.8×size and rises at 0.35 units per second. For
            // example, with size 0.55 and an ImpactScale of 1, it grows from 0.55 to 0.99.
            if (vfx != null) vfx.Configure(Vector3.one * size * quality.ImpactScale,
                Vector3.one * size * 1.8f * quality.ImpactScale,
                lifetime * quality.LifetimeScale,
                Vector3.up * 0.35f, presentationAge);
        }

        public static bool BossRuneResult(Vector3 position, Color roleColor, bool hit,
            bool dodged, bool intercepted, float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            // The late cutoff here is 0.5 s. Skipped calls return before any age statistic is
            // updated, unlike SurvivalResult.
            if (presentationAge >= 0.5f) { BossRuneLateResultsSkipped++; return false; }
            int authoredSeek = AuthoredCombatVfx.PresentationSeekApplications;
            int proceduralSeek = proceduralPresentationSeekApplications;
            // Sparks sit 0.82 above the given position and rings 0.08 above it.
            Vector3 spark = position + Vector3.up * 0.82f;
            Vector3 ground = position + Vector3.up * 0.08f;
            // Counted for every call that is not late, including one where no flag is set and
            // nothing is spawned.
            BossRuneElevatedResults++;
            // Flags are checked in priority order: intercepted wins over dodged, and dodged wins
            // over hit.
            if (intercepted)
            {
                BossRuneInterceptResults++;
                Color interceptCore = Color.Lerp(roleColor, new Color(0.22f, 1f, 0.9f), 0.62f);
                Ring(ground, interceptCore, 1.55f, 0.58f, presentationAge, true);
                Ring(ground + Vector3.up * 0.08f, new Color(1f, 0.78f, 0.18f), 0.84f, 0.48f,
                    presentationAge, true);
                // Mobile spawns fewer burst sparks (5 instead of 9). The rune effects use
                // durations near 0.5 s, about twice the default ring duration.
                Burst(spark, interceptCore,
                    Application.isMobilePlatform ? 5 : 9, 1.55f, 0.54f, presentationAge, true);
                // Combo steps 1 and 2 give yaws of −32° and +32°, so these two slashes cross.
                Slash(spark + Vector3.up * 0.1f, Color.white, 1, 1.12f, 0.50f, presentationAge, true);
                Slash(spark + Vector3.up * 0.1f, interceptCore, 2, 1.12f, 0.50f, presentationAge, true);
            }
            else if (dodged)
            {
                BossRuneDodgeResults++;
                Color dodgeCore = Color.Lerp(roleColor, new Color(0.18f, 0.9f, 1f), 0.55f);
                Ring(ground, dodgeCore, 1.4f, 0.54f, presentationAge, true);
                Ring(ground + Vector3.up * 0.08f, Color.white, 0.64f, 0.46f, presentationAge, true);
                Burst(spark, dodgeCore,
                    Application.isMobilePlatform ? 4 : 7, 1.22f, 0.52f, presentationAge, true);
            }
            else if (hit)
            {
                BossRuneHitResults++;
                Color hitCore = Color.Lerp(roleColor, new Color(1f, 0.2f, 0.06f), 0.48f);
                Impact(spark, hitCore, 0.66f, 0.50f, presentationAge, true);
                Ring(ground, hitCore, 1.02f, 0.50f, presentationAge, true);
                Burst(spark, hitCore,
                    Application.isMobilePlatform ? 5 : 9, 1.34f, 0.54f, presentationAge, true);
                Slash(spark + Vector3.up * 0.06f, hitCore, 3, 1.02f, 0.50f, presentationAge, true);
            }
            LastBossRuneResultPresentationAge = presentationAge;
            MaximumBossRuneResultPresentationAge = Mathf.Max(
                MaximumBossRuneResultPresentationAge, presentationAge);
            LastBossRuneVfxSeekApplications =
                AuthoredCombatVfx.PresentationSeekApplications - authoredSeek
                + proceduralPresentationSeekApplications - proceduralSeek;
            LastBossRuneVfxSeekError = AuthoredCombatVfx.MaximumPresentationSeekError;
            // Returns false when no flag was set, even though the call was counted above.
            return hit || dodged || intercepted;
        }

        public static void Footstep(Vector3 position, Vector3 direction, Color color, float size)
        {
            // Direction is flattened; a near-zero result falls back to world forward.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward; else direction.Normalize();
            // There is no authored path, so the dust is always a procedural sphere that requests
            // Decorative priority.
            CombatVfx vfx = Create(PrimitiveType.Sphere, "Footstep Dust",
                position + Vector3.up * 0.025f,
                Color.Lerp(color, new Color(0.2f, 0.22f, 0.3f), 0.58f),
                CombatVfxPriority.Decorative);
            if (vfx == null) return;
            // The flat disc widens and thins (height 0.025 to 0.012) while drifting backward at
            // 0.28 units per second. It is not rotated, so its longer axis stays on world z and
            // only the drift follows direction.
            vfx.Configure(new Vector3(size * 0.5f, 0.025f, size * 0.72f),
                new Vector3(size * 1.35f, 0.012f, size * 1.55f),
                0.14f * CombatVfxQuality.Active.LifetimeScale, -direction * 0.28f);
        }

        /// <summary>
        /// Honest positive feedback for the existing route-safe finisher.  No
        /// damage value changes; players can see the narrow lane without the
        /// UI interpreting an enemy's private timings as a promise.
        /// </summary>
        public static void PrismSweepSafeArrival(Vector3 position)
        {
            LastPrismSweepSafeArrivalPosition = position;
            PrismSweepSafeArrivalPresentations++;
            // The ring has age 0 and is critical, and it is lifted 0.035 above the position.
            Ring(position + Vector3.up * 0.035f, new Color(0.5f, 1f, 0.38f), 1.42f, 0.34f, 0f, true);
        }

        /// <summary>Explains a genuine sweep miss without promising a damage outcome.</summary>
        public static void PrismSweepSafetyLost(Vector3 position)
        {
            LastPrismSweepSafetyLostPosition = position;
            PrismSweepSafetyLostPresentations++;
            Ring(position + Vector3.up * 0.035f, new Color(1f, 0.36f, 0.12f), 1.32f, 0.28f, 0f, true);
        }

        // Normal hits and weakpoint/shield pops share a small, tested VFX family
        // so no wind-up becomes hidden by dozens of unrelated particles.
        public static void SurfaceImpact(Vector3 position, Vector3 direction,
            EnemySurfaceType surface, float strength, bool poiseBroken)
        {
            // Forcing y to at least 0.08 makes the shards rise. For example, straight down
            // (0,−1,0) becomes (0,0.08,0), whose squared length of 0.0064 is below 0.01, so it
            // falls back to forward.
            direction.y = Mathf.Max(.08f, direction.y);
            if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
            direction.Normalize();
            strength = Mathf.Clamp01(strength);
            Color primary = EnemySurfaceFeedback.Primary(surface);
            // This value is passed to Impact as its size. For example, strength 0.5 gives
            // Lerp(0.42, 0.9) = 0.66, and a broken poise multiplies that by 1.3 to give 0.858.
            float ringSize = Mathf.Lerp(.42f, .9f, strength) * (poiseBroken ? 1.3f : 1f);
            Impact(position, primary, ringSize, .16f);
            if (surface == EnemySurfaceType.Shield) Ring(position - Vector3.up * .12f, primary,
                Mathf.Lerp(.65f, 1.25f, strength), .16f);

            // On desktop, strength 1 gives 6 fragments and strength 0 gives round(3.9) = 4. On
            // mobile, strength 0 gives round(1.95) = 2. The floor keeps at least two fragments.
            int fragments = Mathf.Max(2, Mathf.RoundToInt(
                (Application.isMobilePlatform ? 3f : 6f) * Mathf.Lerp(.65f, 1f, strength)));
            var q = CombatVfxQuality.Active;
            // A near-vertical direction makes this cross product vanish, so side falls back to
            // world right.
            Vector3 side = Vector3.Cross(direction, Vector3.up);
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            side.Normalize();
            for (int i = 0; i < fragments; i++)
            {
                // Centre-weighted deterministic spread; no random mid-combat allocation.
                float spread = fragments <= 1 ? 0f : (i / (float)(fragments - 1)) * 2f - 1f;
                // Heights cycle through 0.16, 0.27 and 0.38 as i modulo 3 repeats.
                float height = .16f + (i % 3) * .11f;
                Vector3 velocity = direction * Mathf.Lerp(1.15f, 2.8f, strength)
                    + side * spread * 1.65f + Vector3.up * height * 2.2f;
                // Hard surfaces get capsule shards drawn from SlashPool; every other surface gets
                // spheres.
                PrimitiveType shape = surface == EnemySurfaceType.Armor
                    || surface == EnemySurfaceType.Stone || surface == EnemySurfaceType.Rift
                    || surface == EnemySurfaceType.Shield ? PrimitiveType.Capsule : PrimitiveType.Sphere;
                CombatVfx shard = Create(shape, surface + " Hit Shard",
                    position + side * spread * .08f,
                    Color.Lerp(primary, Color.white, i % 2 == 0 ? .28f : .08f),
                    CombatVfxPriority.Decorative);
                if (shard == null) continue;
                // Points local z along the flight direction, so the z-stretched scales below trail
                // in the direction of travel.
                shard.transform.rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);
                Vector3 scale = surface switch
                {
                    EnemySurfaceType.Armor => new Vector3(.035f, .035f, .22f),
                    EnemySurfaceType.Stone => Vector3.one * .14f,
                    EnemySurfaceType.Rift => new Vector3(.055f, .055f, .26f),
                    EnemySurfaceType.Shield => new Vector3(.03f, .12f, .18f),
                    _ => Vector3.one * .11f,
                } * q.ImpactScale;
                // Each shard shrinks to 28% of its start scale over 0.15 to 0.27 s, depending on
                // strength.
                shard.Configure(scale, scale * .28f,
                    Mathf.Lerp(.15f, .27f, strength) * q.LifetimeScale, velocity);
            }
        }

        /// <summary>
        /// Maps the already-resolved damaging capability into restrained role
        /// presentation.  It deliberately receives positions, not network ids or
        /// colliders, so identical contracts work for players, host, dummies,
        /// remote combatants, and future server implementations.
        /// </summary>
        public static void NoxImpact(Vector3 contact, Vector3 direction, Color color,
            bool empowered, float presentationAge = 0f)
        {
            // Does no spawning itself: it records the bit and the event, then hands everything to
            // RoleSkillVfx.
            RoleImpactMask |= 4;
            RoleImpactEvents++;
            RoleSkillVfx.PlayNoxDetonation(contact, direction, color, empowered, presentationAge);
        }

        public static void RoleImpact(HeroRoleId role, Vector3 contact, Vector3 ground,
            Vector3 direction, Color color, float scale = 1f, bool includeRoleRing = true)
        {
            // Nox always goes to NoxImpact with empowered false and age 0; scale and
            // includeRoleRing are not used on this path.
            if (role == HeroRoleId.Nox)
            {
                NoxImpact(contact, direction, color, false);
                return;
            }

            RoleImpactMask |= 1 << (int)role;
            RoleImpactEvents++;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            // Shard origins and the ring sit 0.055 above the given ground height.
            ground.y += 0.055f;
            Vector3 origin = contact;
            // Bram's tint moves 18% toward white; every other role moves 42%.
            Color tint = Color.Lerp(color, Color.white, role == HeroRoleId.Bram ? 0.18f : 0.42f);
            Impact(origin, tint, (role == HeroRoleId.Bram
                ? 0.84f : role == HeroRoleId.Nox ? 0.48f : 0.56f) * scale);
            // Quality scaling is applied after the Impact call, because Impact already applies
            // ImpactScale itself. Shards and rings use this scaled value.
            scale *= CombatVfxQuality.Active.ImpactScale;
            // Per-hit burst placed by angle math, no RNG.
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            int shards = role == HeroRoleId.Nox
                ? 6
                : role == HeroRoleId.Bram
                    ? (Application.isMobilePlatform ? 4 : 6)
                    : (Application.isMobilePlatform ? 3 : 5);
            for (int i = 0; i < shards; i++)
            {
                // Fan position from −1 to +1, used for the sideways offset of each shard.
                float offset = shards <= 1 ? 0f : (i / (float)(shards - 1)) * 2f - 1f;
                Vector3 burstDirection;
                Vector3 burstScale;
                PrimitiveType shape;
                if (role == HeroRoleId.Lumi)
                {
                    // Lumi fires a fast forward fan of thin needles. Speed grows by 0.14 per
                    // shard, and the outer shards lift slightly more.
                    burstDirection = direction * (2.7f + i * 0.14f)
                        + side * offset * 2.15f + Vector3.up * (0.24f + Mathf.Abs(offset) * 0.16f);
                    burstScale = new Vector3(0.025f, 0.035f, 0.24f) * scale;
                    shape = PrimitiveType.Capsule;
                }
                else if (role == HeroRoleId.Bram)
                {
                    // Bram's shards lean forward in a heavy lobe and alternate between two sizes
                    // and two lift amounts.
                    Vector3 lobe = (direction * 0.72f + side * offset).normalized;
                    burstDirection = lobe * (1.35f + Mathf.Abs(offset) * 0.75f)
                        + Vector3.up * (0.65f + (i % 2) * 0.22f);
                    burstScale = Vector3.one * (0.11f + (i % 2) * 0.035f) * scale;
                    shape = PrimitiveType.Capsule;
                }
                else
                {
                    // Other roles spread shards evenly around the contact. For example, 5 shards
                    // sit 72° apart.
                    float angle = i * Mathf.PI * 2f / shards;
                    Vector3 ring = direction * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                    burstDirection = ring * 1.25f + Vector3.up * 0.32f;
                    burstScale = new Vector3(0.055f, 0.025f, 0.17f) * scale;
                    shape = PrimitiveType.Capsule;
                }
                CombatVfx shard = Create(shape, role + " Impact Shard",
                    ground + side * offset * 0.12f,
                    Color.Lerp(color, Color.white, i % 2 == 0 ? 0.5f : 0.12f),
                    CombatVfxPriority.Decorative);
                if (shard == null) continue;
                shard.transform.rotation = Quaternion.LookRotation(
                    burstDirection.normalized, Vector3.up);
                // Bram's shards shrink to 30% over 0.28 s; other roles shrink to 18% over 0.20 s.
                shard.Configure(burstScale, burstScale * (role == HeroRoleId.Bram ? 0.30f : 0.18f),
                    (role == HeroRoleId.Bram ? 0.28f : 0.20f) * CombatVfxQuality.Active.LifetimeScale,
                    burstDirection);
            }
            // Bram's ground ring is 1.25×scale and uses the quality-scaled value.
            if (role == HeroRoleId.Bram && includeRoleRing)
                Ring(ground, color, 1.25f * scale, 0.18f);
            else if (role == HeroRoleId.Nox && includeRoleRing)
                Ring(ground, color, 0.82f * scale, 0.22f);
        }

        public static void SurfaceDeath(Vector3 position, Vector3 direction,
            EnemySurfaceType surface, bool boss, int stage, bool compact = false)
        {
            // The compact request is honoured only while the legacy flag is off.
            compact &= !DevelopmentLegacyDeathVfx;
            if (compact && !boss && stage == 0)
            {
                // Bounded burst with ring suppressed; nearby deaths lower its density.
                float exposure = 0.5f * RegisterDeathExposure(position, Time.time);
                // The burst has no ring and runs at playback speed 2.4 with emission 0.6.
                // Procedurally its 0.22 s lifetime becomes about 0.092 s.
                Burst(position + Vector3.up * .7f, EnemySurfaceFeedback.Primary(surface), 4,
                    .55f, .22f, 0, false, exposure, 2.4f, 0.6f);
                DevelopmentCompactDeaths++;
                DevelopmentLastDeathDensity = exposure;
                return;
            }
            Color c = EnemySurfaceFeedback.Primary(surface);
            // For example, a boss at stage 2 gets 3.4 + 2.2 = 5.6, and a non-boss at stage 1 gets
            // 1.55.
            float radius = boss ? 3.4f + stage * 1.1f : 1.25f + stage * .3f;
            if (surface == EnemySurfaceType.Rift || boss) Ring(position, c, radius, boss ? .42f : .28f);
            // Stone and Armor use a lower burst that covers 72% of the radius; other surfaces use
            // the full radius with fewer sparks.
            if (surface == EnemySurfaceType.Stone || surface == EnemySurfaceType.Armor)
                Burst(position + Vector3.up * (boss ? 1.2f : .65f), c, boss ? 12 : 7, radius * .72f, .22f);
            else Burst(position + Vector3.up * (boss ? 1.35f : .8f), c, boss ? 10 : 6, radius, .22f);
            // Finishes with a full-strength SurfaceImpact with poise broken, so the shards are at
            // their largest.
            SurfaceImpact(position + Vector3.up * (boss ? 1.35f : .78f), direction, surface, 1f, true);
        }

        /// <summary>
        /// Counts unexpired deaths within 2.5 units, then stores this death for 0.22 s, overwriting
        /// the oldest slot. It returns 1/(1+0.4×neighbours), floored at 0.35. For example, one
        /// neighbour gives 0.714 and five give 0.35. SurfaceDeath passes Time.time, so this
        /// registry follows scaled time.
        /// </summary>
        internal static float RegisterDeathExposure(Vector3 position, float now)
        {
            int recent = 0;
            for (int i = 0; i < RecentDeaths.Length; i++)
                if (RecentDeaths[i].ExpiresAt > now
                    && (RecentDeaths[i].Position - position).sqrMagnitude <= 2.5f * 2.5f) recent++;
            RecentDeaths[nextDeath] = new RoleEffectPulse(position, now + .22f);
            nextDeath = (nextDeath + 1) % RecentDeaths.Length;
            return Mathf.Max(.35f, 1f / (1f + recent * .4f));
        }

        public static void Ring(Vector3 position, Color color, float radius,
            float duration = 0.24f, float presentationAge = 0f, bool critical = false,
            float particleDensity = 1f, float playbackSpeed = 1f,
            float emissionScale = 1f)
        {
            CombatVfxQuality.Profile quality = CombatVfxQuality.Active;
            // Authored spawns receive the clamped speed and density but the undivided duration.
            playbackSpeed = Mathf.Clamp(playbackSpeed, 1f, 4f);
            particleDensity = Mathf.Clamp01(particleDensity);
            if (AuthoredCombatVfx.TrySpawn(CombatVfxSlot.Ring, position,
                    Quaternion.Euler(90f, 0f, 0f), Vector3.one * radius, color, duration,
                    presentationAge, critical ? CombatVfxPriority.Critical : null,
                    emissionScale, particleDensity, playbackSpeed)) return;
            // Higher playback speeds shorten the procedural ring. For example, duration 0.24 at
            // speed 2 becomes 0.12.
            duration /= playbackSpeed;
            // Skips the spawn when the join age is already past the ring's life. For example, with
            // speed 1 and a LifetimeScale of 1, an age of 0.24 or more spawns nothing.
            if (presentationAge >= duration * quality.LifetimeScale) return;
            CombatVfx vfx = Create(PrimitiveType.Cylinder, "Combat Ring", position + Vector3.up * 0.04f,
                color, critical ? CombatVfxPriority.Critical : CombatVfxPriority.Standard);
            // The outer ring expands from 45% of the radius to the full radius, flat and
            // stationary.
            if (vfx != null) vfx.Configure(new Vector3(radius * 0.45f, 0.025f, radius * 0.45f),
                new Vector3(radius, 0.025f, radius),
                duration * quality.LifetimeScale,
                Vector3.zero, presentationAge);
            // The inner ring appears only when the quality profile allows secondary rings and the
            // density is at least 0.75.
            if (!quality.SecondaryRings || particleDensity < .75f) return;
            CombatVfx thin = Create(PrimitiveType.Cylinder, "Combat Ring Inner",
                position + Vector3.up * 0.055f, Color.Lerp(color, Color.white, 0.35f),
                critical ? CombatVfxPriority.Critical : CombatVfxPriority.Standard);
            // Its 0.82 lifetime factor is applied to the speed-divided duration without
            // LifetimeScale.
            if (thin != null) thin.Configure(new Vector3(radius * 0.18f, 0.018f, radius * 0.18f),
                new Vector3(radius * 0.72f, 0.018f, radius * 0.72f), duration * 0.82f,
                Vector3.zero, presentationAge);
        }

        public static void Burst(Vector3 position, Color color, int count, float radius,
            float lifetime = 0.22f, float presentationAge = 0f, bool critical = false,
            float particleDensity = 1f, float playbackSpeed = 1f,
            float emissionScale = 1f)
        {
            var quality = CombatVfxQuality.Active;
            playbackSpeed = Mathf.Clamp(playbackSpeed, 1f, 4f);
            particleDensity = Mathf.Clamp01(particleDensity);
            // Authored bursts are given at least 0.35 s of lifetime, even though the procedural
            // lifetime below stays unfloored.
            if (AuthoredCombatVfx.TrySpawn(CombatVfxSlot.Burst, position, Quaternion.identity,
                    Vector3.one * radius, color, Mathf.Max(.35f, lifetime), presentationAge,
                    critical ? CombatVfxPriority.Critical : null, emissionScale,
                    particleDensity, playbackSpeed)) return;
            lifetime /= playbackSpeed;
            if (presentationAge >= lifetime * quality.LifetimeScale) return;
            // For example, with count 4, a BurstDensity of 1 and a density of 0.227, round(0.908)
            // = 1 is raised to 2.
            int particles = Mathf.Max(2,
                Mathf.RoundToInt(count * quality.BurstDensity * particleDensity));
            for (int i = 0; i < particles; i++)
            {
                float angle = i * Mathf.PI * 2f / particles;
                // Sparks start at 35% of the radius around the centre, evenly spaced in angle, and
                // fly outward at 2.2×radius with a slight lift.
                Vector3 offset = new Vector3(Mathf.Cos(angle), .55f, Mathf.Sin(angle)) * radius;
                Vector3 dir = new Vector3(Mathf.Cos(angle), .18f, Mathf.Sin(angle));
                CombatVfx vfx = Create(PrimitiveType.Sphere, "Burst Spark", position + offset * .35f,
                    color, critical ? CombatVfxPriority.Critical : CombatVfxPriority.Decorative);
                // Each spark shrinks from its quality-scaled size to 0.08.
                if (vfx != null) vfx.Configure(Vector3.one * .22f * quality.ImpactScale,
                    Vector3.one * .08f * 1,
                    lifetime * quality.LifetimeScale,
                    dir * radius * 2.2f, presentationAge);
            }
        }

        /// <summary>
        /// Depth-of-focus accent for the apex handoff: a small pulse around the
        /// emissive core and one forward reveal, not a second capped explosion.
        /// </summary>
        public static void WardenCoreAccent(Vector3 position, Color color, float presentationAge = 0f)
        {
            // The authored pulse uses a fixed radius of 0.75, emission 0.6, density 0.35 and
            // playback speed 3.
            if (AuthoredCombatVfx.TrySpawn(CombatVfxSlot.Burst, position, Quaternion.identity,
                    Vector3.one * .75f, color, .22f, presentationAge,
                    null, .6f, .35f, 3f)) return;
            // The fallback sparks are neither quality-scaled nor speed-scaled and live exactly
            // 0.22 s.
            if (presentationAge >= .22f) return;
            int pulses = Application.isMobilePlatform ? 3 : 5;
            for (int i = 0; i < pulses; i++)
            {
                float angle = i * Mathf.PI * 2f / pulses;
                Vector3 dir = new Vector3(Mathf.Cos(angle), .3f, Mathf.Sin(angle));
                CombatVfx vfx = Create(PrimitiveType.Sphere, "Warden Core Accent",
                    position + dir * .16f, color, CombatVfxPriority.Decorative);
                if (vfx != null) vfx.Configure(Vector3.one * .10f, Vector3.one * .025f, .22f,
                    dir * .8f, presentationAge);
            }
        }

        /// <summary>
        /// Hero-facing cue for the shared telegraphed fissure. The rupture grows,
        /// dissipates, and releases immediately; nothing lives beyond its two-second owner.
        /// </summary>
        public static void BossFissure(Vector3 origin, Vector3 direction, float length,
            float width, Color color, bool compactDecoration = false, float presentationAge = 0f)
        {
            direction.y = 0f;
            direction = direction.sqrMagnitude > .01f ? direction.normalized : Vector3.forward;
            // The ground fissure always plays; the flag only chooses the decoration that follows.
            GroundFissureVfx.Play(origin, direction, length, width, color, presentationAge);
            if (compactDecoration)
            {
                // The compact form places one accent 58% along the fissure and 1.2 above it,
                // instead of the two bursts.
                WardenCoreAccent(origin + direction * (length * .58f) + Vector3.up * 1.2f,
                    color, presentationAge);
                return;
            }
            Burst(origin + direction * (length * .38f) + Vector3.up * .12f, color,
                Application.isMobilePlatform ? 3 : 6, 1.25f, .22f, presentationAge);
            // The far burst is tinted 35% toward orange-red and has fewer sparks than the near
            // one.
            Burst(origin + direction * (length * .78f) + Vector3.up * .1f,
                Color.Lerp(color, new Color(1f, .28f, .08f), .35f),
                Application.isMobilePlatform ? 2 : 5, .9f, .22f, presentationAge);
        }

        // Three one-shot, sharper arcs make server combo progress legible during a local blocking animation.
        // Ordinary next-input buffers do not delay or duplicate this presentation.
        public static void Slash(Vector3 position, Color color, int comboStep, float size,
            float lifetime = 0.13f, float presentationAge = 0f, bool critical = false)
        {
            // Step 1 yaws −32°, step 2 yaws +32°, and any other step yaws 0°.
            float yaw = comboStep switch { 1 => -32f, 2 => 32f, _ => 0f };
            // Step 3 rolls 88°; other steps roll 42° times the sign of the yaw. Unity's Mathf.Sign
            // returns 1 for 0, so step 0 rolls +42°.
            Quaternion rotation = Quaternion.Euler(0f, yaw, comboStep == 3 ? 88f
                : 42f * Mathf.Sign(yaw));
            if (AuthoredCombatVfx.TrySpawn(CombatVfxSlot.Slash, position, rotation,
                    Vector3.one * size, color, lifetime, presentationAge,
                    critical ? CombatVfxPriority.Critical : null)) return;
            CombatVfx vfx = Create(PrimitiveType.Capsule, "Blade Arc", position,
                Color.Lerp(color, Color.white, 0.28f),
                critical ? CombatVfxPriority.Critical : CombatVfxPriority.Standard);
            if (vfx == null) return;
            vfx.transform.rotation = rotation;
            // The fallback capsule lengthens from 0.45×size to size while thinning from 0.08 to
            // 0.035, and lifts slowly.
            vfx.Configure(new Vector3(0.08f, 0.08f, size * 0.45f),
                new Vector3(0.035f, 0.035f, size), lifetime * CombatVfxQuality.Active.LifetimeScale,
                Vector3.up * 0.3f, presentationAge);
        }

        /// <summary>
        /// Bounded local presentation for the melee travel shown until the server
        /// reflects a normal or forward weapon hitbox. No per-frame allocation.
        /// </summary>
        public static void WeaponTrail(Vector3 from, Vector3 to, Color color,
            float width = 0.12f, float lifetime = 0.14f, float presentationAge = 0f)
        {
            Vector3 arc = to - from;
            float distance = arc.magnitude;
            // Arcs shorter than 0.02 are ignored, which also keeps the division below away from
            // zero.
            if (distance < .02f) return;
            Quaternion rotation = Quaternion.LookRotation(arc / distance);
            if (AuthoredCombatVfx.TrySpawn(CombatVfxSlot.WeaponTrail,
                    Vector3.Lerp(from, to, .5f), rotation,
                    new Vector3(width, width, distance), color, lifetime, presentationAge))
                return;
            CombatVfx vfx = Create(PrimitiveType.Capsule, "Socket Weapon Trail",
                Vector3.Lerp(from, to, .5f), Color.Lerp(color, Color.white, .22f),
                CombatVfxPriority.Decorative);
            if (vfx == null) return;
            vfx.transform.rotation = rotation;
            // The glow is applied after the tint that Create already set.
            RuntimeMaterials.ApplyGlow(vfx.cachedRenderer, color, 1.25f);
            // The capsule sits at the midpoint and spans half the arc, stretching to 56% as it
            // thins to 30% of its width.
            vfx.Configure(new Vector3(width, width, distance * .5f),
                new Vector3(width * .3f, width * .3f, distance * .56f),
                lifetime * CombatVfxQuality.Active.LifetimeScale, Vector3.zero, presentationAge);
        }

        /// <summary>
        /// Clear, role-toned failed-strike read. It deliberately avoids combat
        /// colour so missing never looks like a landed or blocked exchange.
        /// </summary>
        public static void Whiff(Vector3 origin, Vector3 direction, Color color, float reach, float width)
        {
            direction.y = 0f;
            direction = direction.sqrMagnitude > .01f ? direction.normalized : Vector3.forward;
            // Tone moves 62% toward slate grey, and the reach is at least 0.65.
            Color tone = Color.Lerp(color, new Color(.22f, .24f, .30f), .62f);
            Vector3 contact = origin + direction * Mathf.Max(.65f, reach);
            WeaponTrail(origin, contact, tone, width, .11f);
            // Drops the dust to height 0.08 when the contact is higher and keeps lower contacts as
            // they are. For example, a contact at y 1.2 lands at 0.08. Passing −direction makes
            // the dust drift forward.
            Footstep(contact - Vector3.up * Mathf.Max(0f, contact.y - .08f), -direction,
                tone, Mathf.Max(.12f, width * 1.5f));
        }

        /// <summary>
        /// Role avatars are readable attack accents, not screen-filling fields.
        /// Each one has a bounded maximum scale, even when a ground telegraph or
        /// wind-up VFX remains visible until its explicit warning lead releases it.
        /// </summary>
        public static void RoleEffect(CombatVfxSlot slot, Vector3 position, Quaternion rotation,
            float scale, Color color, float lifetime, float presentationAge = 0f,
            float particleDensity = 1f, float playbackSpeed = 1f,
            float emissionScale = 1f)
        {
            // Any slot whose underlying value is below 5 returns without spawning.
            if ((int)slot < 5) return;
            float readabilityScale = slot == CombatVfxSlot.BramAegis ? 0.66f : 0.78f;
            float maximumScale = slot switch
            {
                CombatVfxSlot.LumiMoonfall => 3f,
                CombatVfxSlot.BramAegis => 1.50f,
                _ => 1.35f,
            };
            float scaleBeforeBound = scale;
            // Readability shrinks the effect first and the cap applies after. For example,
            // BramAegis at scale 2 becomes 1.32, and LumiMoonfall at scale 5 becomes 3.9 and is
            // capped to 3. Any positive scale is reduced, so the counter rises.
            scale = Mathf.Min(maximumScale, scale * readabilityScale);
            if (scale < scaleBeforeBound - .001f)
                RoleEffectsClampedForReadability++;
            float dense = RegisterRoleEffectExposure(position);
            MaximumRoleEffectScale = Mathf.Max(MaximumRoleEffectScale, scale);
            // Alpha is capped per platform, then multiplied by the crowding density.
            color.a = Mathf.Min(color.a, Application.isMobilePlatform ? 0.58f : 0.68f) * dense;
            // There is no procedural fallback; if the authored spawn declines, nothing is shown.
            AuthoredCombatVfx.TrySpawn(slot, position, rotation, Vector3.one * scale, color,
                lifetime, presentationAge, null, dense * emissionScale,
                particleDensity, playbackSpeed);
        }

        /// <summary>
        /// Incremented by Configure for each procedural piece that joins with an age above 0.001.
        /// Callers read it before and after spawning.
        /// </summary>
        static int proceduralPresentationSeekApplications;

        internal static float RegisterRoleEffectExposure(Vector3 position)
        {
            // Uses unscaled time, unlike the death registry, so time scale does not extend the
            // pulses.
            float now = Time.unscaledTime;
            // Starts at 1 to count the effect being registered.
            int same = 1;
            float limit = Application.isMobilePlatform ? 2.4f * 2.4f : 2.8f * 2.8f;
            // At most two overlapping avatars remain full; later ones attenuate,
            // bounded per platform.
            for (var index = RecentRoleEffects.Count - 1; index >= 0; --index)
            {
                RoleEffectPulse pulse = RecentRoleEffects[index];
                if (pulse.ExpiresAt <= now) RecentRoleEffects.RemoveAt(index);
                else if ((pulse.Position - position).sqrMagnitude <= limit) same++;
            }
            RecentRoleEffects.Add(new RoleEffectPulse(position,
                now + (Application.isMobilePlatform ? 0.16f : 0.20f)));
            // For example, two neighbours give same = 3 and 1/1.24 ≈ 0.806. Ten neighbours on
            // desktop give 1/3.16 ≈ 0.316, raised to the 0.46 floor.
            float density = same <= 2 ? 1f : Mathf.Max(
                Application.isMobilePlatform ? .52f : .46f, 1f / (1f + (same - 2) * .24f));
            if (density < .999f) RoleEffectsExposureAttenuated++;
            MinimumRoleEffectExposure = Mathf.Min(MinimumRoleEffectExposure, density);
            return density;
        }

        static CombatVfx Create(PrimitiveType type, string effectName, Vector3 position, Color color,
            CombatVfxPriority priority = CombatVfxPriority.Standard)
        {
            // A null return means the budget refused; every caller checks for null before
            // configuring.
            if (!CombatVfxBudget.TryAcquire(priority)) return null;
            var pool = type == PrimitiveType.Cylinder ? RingPool
                : type == PrimitiveType.Capsule ? SlashPool : SpherePool;
            CombatVfx vfx = null;
            while (pool.Count > 0 && vfx == null) vfx = pool.Pop();
            if (vfx == null)
            {
                GameObject obj = GameObject.CreatePrimitive(type);
                Collider col = obj.GetComponent<Collider>();
                // Primitives come with a collider, and removing it keeps effects out of physics.
                if (col != null) Destroy(col);
                vfx = obj.AddComponent<CombatVfx>();
                vfx.shape = type;
                vfx.cachedRenderer = obj.GetComponent<Renderer>();
            }
            vfx.name = effectName;
            // Resets any rotation left from earlier use; callers that need an orientation set it
            // after Create.
            vfx.transform.SetPositionAndRotation(position, Quaternion.identity);
            vfx.gameObject.SetActive(true);
            RuntimeMaterials.ApplyTint(vfx.cachedRenderer, color);
            vfx.isPlaying = true;
            return vfx;
        }

        void Configure(Vector3 from, Vector3 to, float lifetime, Vector3 travelVelocity,
            float presentationAge = 0f)
        {
            // The 0.01 floor keeps the elapsed/duration division defined when the lifetime is zero
            // or negative.
            startScale = from; endScale = to; duration = Mathf.Max(0.01f, lifetime);
            // A sideways server observer joins an in-flight impulse at its accepted age
            // instead of restarting it.
            elapsed = Mathf.Max(0f, presentationAge);
            velocity = travelVelocity;
            // Jumps the piece to where it would be after the join age. For example, an upward
            // drift of 0.35 at age 0.1 starts 0.035 higher, with its scale already partly
            // interpolated.
            transform.position += velocity * elapsed;
            transform.localScale = Vector3.Lerp(startScale, endScale,
                Mathf.Clamp01(elapsed / duration));
            if (presentationAge > .001f) proceduralPresentationSeekApplications++;
            // A piece joined after its whole lifetime is released at once and never renders a
            // frame.
            if (elapsed >= duration) Release();
        }

        void Update()
        {
            using var profile = UpdateMarker.Auto();
            // Driven by scaled deltaTime, so a time scale of zero freezes procedural effects in
            // place.
            elapsed += Time.deltaTime;
            transform.position += velocity * Time.deltaTime;
            transform.localScale = Vector3.Lerp(startScale, endScale,
                Mathf.Clamp01(elapsed / duration));
            if (elapsed >= duration) Release();
        }

        void Release()
        {
            // Prevents a second release from returning the budget slot twice or pushing the
            // instance onto the stack twice.
            if (!isPlaying) return;
            isPlaying = false;
            CombatVfxBudget.Release();
            gameObject.SetActive(false);
            (shape == PrimitiveType.Cylinder ? RingPool
                : shape == PrimitiveType.Capsule ? SlashPool : SpherePool).Push(this);
        }
    }

}
