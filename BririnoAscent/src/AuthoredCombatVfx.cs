/*
 * Spawns pooled combat particle effects from prefabs that a catalog, loaded from Resources, maps
 * to each slot, and returns every instance to a per-prefab stack when its countdown ends or it is
 * disabled. TrySpawn resolves the prefab, picks a priority, scales the lifetime, takes a budget
 * slot, pops or builds an instance and calls Play, which resets emission from stored defaults and
 * seeks each particle system to the requested age. Update counts down, and Release stops,
 * deactivates, frees the budget and pushes the instance back. Each Play bumps a generation
 * counter, so the development probes can refuse handles left over from an earlier use of the same
 * pooled object. The internal and static development members read particle state, move or slow a
 * just-spawned effect, and run self-checks that spawn, poke and release real instances.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Sits on each pooled clone; TrySpawn reuses the component if the prefab already carries one
    /// and adds it otherwise.
    /// </summary>
    public sealed class AuthoredCombatVfx : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the resolved prefab, so the low-end and full variants of one catalog entry get
        /// separate stacks. A stack hands out the most recently released instance first, and the
        /// self-checks rely on that to get the same object back on respawn.
        /// </summary>
        private static readonly Dictionary<GameObject, Stack<AuthoredCombatVfx>> Pools = new Dictionary<GameObject, Stack<AuthoredCombatVfx>>();
        /// <summary>
        /// Cached shader property ids used by ApplyTint, which tries _BaseColor first and then
        /// _Color.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private const string CatalogPath = "VFX/CombatVfxCatalog";
        /// <summary>
        /// Loaded on the first TrySpawn; while it stays null, every later call tries the load
        /// again.
        /// </summary>
        private static CombatVfxCatalog catalog;

        /// <summary>
        /// Pool key used by Release. It is set only when TrySpawn instantiates the clone, so it
        /// stays fixed for the life of the object.
        /// </summary>
        private GameObject sourcePrefab;
        /// <summary>
        /// Seconds left before Update releases the instance. Play sets it to the lifetime minus the
        /// presentation age, with a floor of 0.05.
        /// </summary>
        private float remaining;
        /// <summary>
        /// True between Play and Release. It gates the Update countdown and every development
        /// probe, and it stops Release from pushing the same instance twice.
        /// </summary>
        private bool playing;
        /// <summary>
        /// particles and particleDefaults are index-aligned and built once per clone, including
        /// children that are inactive.
        /// </summary>
        private ParticleSystem[] particles;
        private Renderer[] renderers;
        private ParticleDefaults[] particleDefaults;
        /// <summary>
        /// Created on first tint and reused for every renderer; ApplyTint reloads it from each
        /// renderer before writing.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// Overwritten by every TrySpawn call that reaches Play, so a self-check can pick up the
        /// instance its own spawn just produced.
        /// </summary>
        private static AuthoredCombatVfx developmentLastSpawn;
        /// <summary>
        /// Incremented at the start of each Play; Release copies it into
        /// developmentReleasedGeneration, so the two are equal once a play has ended.
        /// </summary>
        private int developmentPlayGeneration;
        private int developmentReleasedGeneration;
        /// <summary>
        /// Frame of the last Play; -1 until the first one. Relocation and the spawn-step checks
        /// only work while this equals the current frame.
        /// </summary>
        private int developmentSpawnFrame = -1;
        private CombatVfxSlot developmentSpawnSlot;
        /// <summary>
        /// Frame of the last accepted weapon-trail follow, which limits follows to one per frame;
        /// Play resets it to -1.
        /// </summary>
        private int developmentFollowFrame = -1;
        /// <summary>
        /// Generation whose simulation speeds are currently throttled, or -1 when no throttle is
        /// active; the original speeds are held in developmentStepSpeeds.
        /// </summary>
        private int developmentStepGeneration = -1;
        private int developmentStepRestoredFrame = -1;
        /// <summary>
        /// Invoked after every spawn that reaches Play, with the slot and the instance.
        /// </summary>
        internal static System.Action<CombatVfxSlot, AuthoredCombatVfx> DevelopmentSpawnObserver;
        /// <summary>
        /// Scratch buffer shared by the appearance, trail-clock and spawn-step readers. It grows to
        /// the largest maxParticles seen and is never shrunk.
        /// </summary>
        private ParticleSystem.Particle[] developmentAppearanceBuffer;
        private float[] developmentStepSpeeds;
        /// <summary>
        /// Step ceiling used by the spawn-step checks: one simulated frame of at most 1/120 s,
        /// before playback speed is applied.
        /// </summary>
        internal const float DevelopmentSpawnStepLimit = 1f / 120f;

        /// <summary>
        /// These statistics change only when Play seeks to an age above 0.001 s; the error is the
        /// largest seen since startup.
        /// </summary>
        public static int PresentationSeekApplications { get; private set; }
        public static float LastPresentationAge { get; private set; }
        public static float MaximumPresentationSeekError { get; private set; }

        /// <summary>
        /// Returns false only when no prefab can be resolved (catalog missing, no entry for the
        /// slot, or a null variant). It also returns true when the effect is dropped because its
        /// age already exceeds its lifetime or the budget refuses, so true does not mean anything
        /// is visible.
        /// </summary>
        public static bool TrySpawn(
            CombatVfxSlot slot,
            Vector3 position,
            Quaternion rotation,
            Vector3 scale,
            Color color,
            float requestedLifetime,
            float presentationAge = 0f,
            CombatVfxPriority? priorityOverride = null,
            float emissionScale = 1f,
            float particleDensity = 1f,
            float playbackSpeed = 1f)
        {
            if (catalog == null)
            {
                catalog = Resources.Load<CombatVfxCatalog>(CatalogPath);
            }

            CombatVfxCatalog.Entry entry = catalog != null ? catalog.Get(slot) : null;
            // The low-end variant is requested on mobile platforms or when the quality level index
            // is 2 or less.
            GameObject source = entry != null
                ? entry.Resolve(Application.isMobilePlatform || QualitySettings.GetQualityLevel() <= 2)
                : null;
            if (source == null)
            {
                return false;
            }

            // An explicit override wins. Otherwise Burst and both trail slots are Critical, Impact
            // is Standard and every other slot is Decorative.
            CombatVfxPriority priority = priorityOverride ?? (slot == CombatVfxSlot.Burst ||
                slot == CombatVfxSlot.WeaponTrail ||
                slot == CombatVfxSlot.RuneTrail
                    ? CombatVfxPriority.Critical
                    : slot == CombatVfxSlot.Impact ? CombatVfxPriority.Standard : CombatVfxPriority.Decorative);
            // Speed is clamped to 1..4, so effects can only run faster than authored; density is
            // clamped to 0..1, so emission can only be reduced.
            playbackSpeed = Mathf.Clamp(playbackSpeed, 1f, 4f);
            particleDensity = Mathf.Clamp01(particleDensity);
            // Example: requested 0.22 s, catalog lifetime 0.5 s, LifetimeScale 1 and speed 3 give
            // max(0.22, 0.5) × 1 / 3 ≈ 0.167 s of real time.
            float lifetime = Mathf.Max(requestedLifetime, entry.Lifetime) *
                CombatVfxQuality.Active.LifetimeScale / playbackSpeed;
            presentationAge = Mathf.Max(0f, presentationAge);
            // An effect that would already be over is reported as handled without spending budget
            // or an instance.
            if (presentationAge >= lifetime)
            {
                return true;
            }

            // Nothing has been acquired when the budget refuses, so there is nothing to undo
            // before returning.
            if (!CombatVfxBudget.TryAcquire(priority))
            {
                return true;
            }

            if (!Pools.TryGetValue(source, out Stack<AuthoredCombatVfx> pool))
            {
                pool = new Stack<AuthoredCombatVfx>();
                Pools[source] = pool;
            }

            AuthoredCombatVfx instance = null;
            // Unity's overloaded equality makes destroyed pooled objects compare equal to null, so
            // this loop discards them until it finds a live one or the stack runs out.
            while (pool.Count > 0 && instance == null)
            {
                instance = pool.Pop();
            }

            if (instance == null)
            {
                // First use of this prefab, or its pool is empty: build a new clone. Defaults are
                // captured straight from the fresh instance, before any Apply has altered its
                // emission, so they hold the authored values that every later play rescales.
                GameObject go = Instantiate(source);
                go.name = source.name + " (Pooled)";
                instance = go.TryGetComponent(out AuthoredCombatVfx existing) ? existing : go.AddComponent<AuthoredCombatVfx>();
                instance.sourcePrefab = source;
                instance.particles = go.GetComponentsInChildren<ParticleSystem>(true);
                instance.renderers = go.GetComponentsInChildren<Renderer>(true);
                instance.particleDefaults = new ParticleDefaults[instance.particles.Length];
                for (int index = 0; index < instance.particles.Length; index++)
                {
                    instance.particleDefaults[index] = new ParticleDefaults(instance.particles[index]);
                }
            }

            // Emission scale is clamped to 0..1 here. Tinting happens only when the catalog entry
            // asks for it.
            instance.Play(position, rotation, scale, color, lifetime, entry.ApplyRuntimeTint, presentationAge,
                Mathf.Clamp01(emissionScale), particleDensity, playbackSpeed);
            // Recorded after Play, so an observer or self-check sees an instance that is already
            // active and carries its new generation.
            developmentLastSpawn = instance;
            instance.developmentSpawnSlot = slot;
            DevelopmentSpawnObserver?.Invoke(slot, instance);
            return true;
        }

        private void Play(
            Vector3 position,
            Quaternion rotation,
            Vector3 scale,
            Color color,
            float lifetime,
            bool tint,
            float presentationAge,
            float emissionScale,
            float particleDensity,
            float playbackSpeed)
        {
            // A throttle left from the previous generation has to be undone before the counter
            // moves, because afterwards its generation would no longer match and Restore would
            // refuse it.
            DevelopmentRestoreSpawnStep(developmentPlayGeneration);
            developmentPlayGeneration++;
            developmentSpawnFrame = Time.frameCount;
            developmentStepRestoredFrame = -1;
            developmentFollowFrame = -1;
            transform.SetPositionAndRotation(position, rotation);
            transform.localScale = scale;
            // Released instances are inactive, so reuse has to re-enable them.
            gameObject.SetActive(true);
            // Example: lifetime 0.167 s and age 0.05 s leave 0.117 s. An age just under the
            // lifetime still gets the 0.05 s floor.
            remaining = Mathf.Max(0.05f, lifetime - presentationAge);
            playing = true;
            // Tint runs before the systems are cleared and re-emitted, so the new start color
            // applies to every particle of this play.
            if (tint)
            {
                ApplyTint(color, emissionScale);
            }

            float maximumSeekError = 0f;
            for (int index = 0; index < particles.Length; index++)
            {
                ParticleSystem particle = particles[index];
                // withChildren is false because every child system is already in the array and
                // gets its own pass.
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Speed and emission are rebuilt from the stored defaults on every play, so a
                // reduced density or a raised speed from an earlier use does not carry over.
                particleDefaults[index].Apply(particle, particleDensity, playbackSpeed);
                if (presentationAge > 0.001f)
                {
                    // Restart is true, so the system is rewound and advanced by the age with the
                    // fixed time step, rather than added to any earlier state.
                    particle.Simulate(presentationAge, false, true, true);
                }

                // particle.time is divided by playbackSpeed because system time is treated as
                // running that many times faster than real time; an unseeked play compares against
                // age 0.
                maximumSeekError = Mathf.Max(maximumSeekError, Mathf.Abs(particle.time / playbackSpeed - presentationAge));
                particle.Play(false);
            }

            if (presentationAge > 0.001f)
            {
                PresentationSeekApplications++;
                LastPresentationAge = presentationAge;
                MaximumPresentationSeekError = Mathf.Max(MaximumPresentationSeekError, maximumSeekError);
            }
        }

        internal int DevelopmentPlayGeneration => developmentPlayGeneration;

        /// <summary>
        /// Returns false for a stale generation, an ended play or an inactive object, leaving both
        /// counts at 0. Otherwise it sums live particles across systems and counts renderers Unity
        /// currently reports visible; destroyed entries are skipped.
        /// </summary>
        internal bool DevelopmentReadParticleState(int generation, out int particleCount, out int visibleRenderers)
        {
            particleCount = 0;
            visibleRenderers = 0;
            if (generation != developmentPlayGeneration || !playing || !gameObject.activeInHierarchy)
            {
                return false;
            }

            foreach (ParticleSystem particle in particles)
            {
                if (particle != null)
                {
                    particleCount += particle.particleCount;
                }
            }

            foreach (Renderer renderer in renderers)
            {
                if (renderer != null && renderer.isVisible)
                {
                    visibleRenderers++;
                }
            }

            return true;
        }

        /// <summary>
        /// Read-only probe that logs one line per particle system about count, alpha, size, age and
        /// screen placement. It returns true whenever the guards pass, whatever the measurements
        /// show.
        /// </summary>
        internal bool DevelopmentReadParticleAppearance(
            int generation,
            Camera camera,
            string stage,
            CombatVfxSlot slot)
        {
            if (generation != developmentPlayGeneration || !playing || !gameObject.activeInHierarchy ||
                camera == null)
            {
                return false;
            }

            foreach (ParticleSystem particle in particles)
            {
                if (particle == null)
                {
                    continue;
                }

                ParticleSystem.MainModule main = particle.main;
                // GetParticles fills at most the buffer length, so the buffer is grown to this
                // system's maxParticles to read every live particle.
                int capacity = Mathf.Max(1, main.maxParticles);
                if (developmentAppearanceBuffer == null || developmentAppearanceBuffer.Length < capacity)
                {
                    developmentAppearanceBuffer = new ParticleSystem.Particle[capacity];
                }

                int count = particle.GetParticles(developmentAppearanceBuffer);
                int nonZeroAlpha = 0;
                int onScreen = 0;
                int maxAlpha = 0;
                float maxSize = 0f;
                float minAge = float.PositiveInfinity;
                float maxAge = 0f;
                Vector2 minScreen = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                Vector2 maxScreen = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                // Custom space without a transform cannot be mapped to world space. Such particles
                // still count toward alpha, size and age but are left out of the screen figures.
                bool supportedSpace = main.simulationSpace != ParticleSystemSimulationSpace.Custom ||
                    main.customSimulationSpace != null;
                for (int i = 0; i < count; i++)
                {
                    ParticleSystem.Particle particleSample = developmentAppearanceBuffer[i];
                    Color32 color = particleSample.GetCurrentColor(particle);
                    Vector3 size = particleSample.GetCurrentSize3D(particle);
                    maxAlpha = Mathf.Max(maxAlpha, color.a);
                    if (color.a > 0) nonZeroAlpha++;
                    maxSize = Mathf.Max(maxSize, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
                    // Age is the start lifetime minus the remaining lifetime; a particle born 0.01
                    // s ago with a 0.5 s life reports 0.01.
                    float age = particleSample.startLifetime - particleSample.remainingLifetime;
                    minAge = Mathf.Min(minAge, age);
                    maxAge = Mathf.Max(maxAge, age);
                    if (!supportedSpace) continue;
                    // Local positions go through the system's transform and custom-space ones
                    // through the custom transform; world positions are used as they are.
                    Vector3 world = main.simulationSpace == ParticleSystemSimulationSpace.Local
                        ? particle.transform.TransformPoint(particleSample.position)
                        : main.simulationSpace == ParticleSystemSimulationSpace.Custom
                        ? main.customSimulationSpace.TransformPoint(particleSample.position)
                        : particleSample.position;
                    Vector3 screen = camera.WorldToScreenPoint(world);
                    // screen.z is the distance in front of the camera. Points outside the clip
                    // range are left out of both the bounds and the on-screen count.
                    if (screen.z < camera.nearClipPlane || screen.z > camera.farClipPlane) continue;
                    minScreen = Vector2.Min(minScreen, screen);
                    maxScreen = Vector2.Max(maxScreen, screen);
                    // Bounds include points beyond the pixel rect but in front of the camera; only
                    // centers inside the rect count as on screen.
                    if (screen.x >= camera.pixelRect.xMin && screen.x <= camera.pixelRect.xMax &&
                        screen.y >= camera.pixelRect.yMin && screen.y <= camera.pixelRect.yMax) onScreen++;
                }

                ParticleSystemRenderer renderer = particle.GetComponent<ParticleSystemRenderer>();
                // ageMin is printed as 0 when there are no particles, instead of infinity; the
                // screen bounds stay at ±infinity in that case.
                Debug.Log($"[ContactParticleAppearance] stage={stage} frame={Time.frameCount} " +
                    $"slot={slot} system={particle.name} generation={generation} spawnFrame={developmentSpawnFrame} " +
                    $"particles={count} nonzeroAlpha={nonZeroAlpha} maxAlphaByte={maxAlpha} " +
                    $"ageMin={(count == 0 ? 0f : minAge):F5} ageMax={maxAge:F5} unscaledSizeMax={maxSize:F5} " +
                    $"hierarchyScale={particle.transform.lossyScale:F4} simulationSpace={main.simulationSpace} " +
                    $"scalingMode={main.scalingMode} supportedSpace={supportedSpace} onScreenCenters={onScreen} " +
                    $"screenMin={minScreen:F2} screenMax={maxScreen:F2} " +
                    $"rendererEnabled={renderer != null && renderer.enabled} rendererVisible={renderer != null && renderer.isVisible} " +
                    "readOnly=True materialTextureOcclusionNotMeasured=True firstPixelNotProven=True");
            }

            return true;
        }

        /// <summary>
        /// Allowed only on the spawn frame, for the current play, and when every system simulates
        /// in local space with no world-space trails. Under those conditions, moving the root
        /// transform carries all live particles with it. Any destroyed system makes it fail.
        /// </summary>
        internal bool DevelopmentCanRelocateLocalParticles(int generation)
        {
            if (generation != developmentPlayGeneration || developmentSpawnFrame != Time.frameCount ||
                !playing || !gameObject.activeInHierarchy || particles == null || particles.Length == 0)
            {
                return false;
            }

            foreach (ParticleSystem particle in particles)
            {
                if (particle == null || particle.main.simulationSpace != ParticleSystemSimulationSpace.Local ||
                    (particle.trails.enabled && particle.trails.worldSpace))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only moves the root transform: nothing is restarted or re-simulated, and the countdown
        /// is untouched.
        /// </summary>
        internal bool DevelopmentRelocateLocalParticles(int generation, Vector3 position)
        {
            if (!DevelopmentCanRelocateLocalParticles(generation))
            {
                return false;
            }

            transform.position = position;
            return true;
        }

        /// <summary>
        /// Same space and trail rules as relocation, without the spawn-frame limit, but only for an
        /// instance whose last spawn used the WeaponTrail slot.
        /// </summary>
        internal bool DevelopmentCanFollowWeaponTrail(int generation)
        {
            if (generation != developmentPlayGeneration || developmentSpawnSlot != CombatVfxSlot.WeaponTrail ||
                !playing || !gameObject.activeInHierarchy || particles == null || particles.Length == 0)
            {
                return false;
            }

            foreach (ParticleSystem particle in particles)
            {
                if (particle == null || particle.main.simulationSpace != ParticleSystemSimulationSpace.Local ||
                    (particle.trails.enabled && particle.trails.worldSpace))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sums particle counts and ages over every system. It does not skip destroyed entries, so
        /// it is called only after DevelopmentCanFollowWeaponTrail has rejected them.
        /// </summary>
        private void DevelopmentReadTrailClock(out int count, out float ages)
        {
            count = 0;
            ages = 0f;
            foreach (ParticleSystem particle in particles)
            {
                int capacity = Mathf.Max(1, particle.main.maxParticles);
                if (developmentAppearanceBuffer == null || developmentAppearanceBuffer.Length < capacity)
                {
                    developmentAppearanceBuffer = new ParticleSystem.Particle[capacity];
                }

                int systemCount = particle.GetParticles(developmentAppearanceBuffer);
                count += systemCount;
                for (int i = 0; i < systemCount; i++)
                {
                    ParticleSystem.Particle sample = developmentAppearanceBuffer[i];
                    ages += sample.startLifetime - sample.remainingLifetime;
                }
            }
        }

        /// <summary>
        /// Accepts only one follow per frame and only finite coordinates. It returns true only when
        /// moving the transform left the particle count, summed age and countdown exactly as they
        /// were, which is expected because nothing is simulated between the two reads.
        /// </summary>
        internal bool DevelopmentFollowWeaponTrail(int generation, Vector3 position)
        {
            if (!DevelopmentCanFollowWeaponTrail(generation) || developmentFollowFrame == Time.frameCount ||
                !float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z))
            {
                return false;
            }

            float remainingBefore = remaining;
            DevelopmentReadTrailClock(out int countBefore, out float agesBefore);
            transform.position = position;
            developmentFollowFrame = Time.frameCount;
            DevelopmentReadTrailClock(out int countAfter, out float agesAfter);
            bool unchanged = countBefore == countAfter && agesBefore == agesAfter &&
                remaining == remainingBefore;
            Debug.Log($"[ContactTrailMove] frame={Time.frameCount} generation={generation} " +
                $"target={position:F6} applied={transform.position:F6} particlesBefore={countBefore} " +
                $"particlesAfter={countAfter} ageBefore={agesBefore:F6} ageAfter={agesAfter:F6} " +
                $"lifetimeBefore={remainingBefore:F6} lifetimeAfter={remaining:F6} " +
                $"unchanged={unchanged} restarted=False simulated=False");
            return unchanged;
        }

        /// <summary>
        /// Spawns a weapon trail far below the scene and runs each guard of the follow path in
        /// turn, counting every step in checks. The result is true only when all of them behave as
        /// intended.
        /// </summary>
        internal static bool DevelopmentValidateTrailFollowGuards(out int checks)
        {
            checks = 0;
            developmentLastSpawn = null;
            TrySpawn(CombatVfxSlot.WeaponTrail, Vector3.down * 1000f, Quaternion.identity, Vector3.one,
                Color.white, 0.16f, 0f, null, 1f, 1f, 1f);
            AuthoredCombatVfx instance = developmentLastSpawn;
            if (instance == null || !instance.DevelopmentCanFollowWeaponTrail(instance.developmentPlayGeneration))
            {
                return false;
            }

            int generation = instance.developmentPlayGeneration;
            Vector3 anchor = instance.transform.position;
            bool valid = true;
            try
            {
                valid &= instance.DevelopmentFollowWeaponTrail(generation, anchor + Vector3.right);
                checks++;
                Vector3 unchanged = instance.transform.position;
                // A second follow in the same frame must be refused and must leave the position
                // where the first follow put it.
                valid &= !instance.DevelopmentFollowWeaponTrail(generation, anchor) &&
                    instance.transform.position == unchanged;
                checks++;
                valid &= !instance.DevelopmentCanFollowWeaponTrail(generation - 1);
                checks++;
                CombatVfxSlot originalSlot = instance.developmentSpawnSlot;
                instance.developmentSpawnSlot = CombatVfxSlot.Impact;
                valid &= !instance.DevelopmentCanFollowWeaponTrail(generation);
                instance.developmentSpawnSlot = originalSlot;
                checks++;
                // Clearing the follow frame makes the NaN and infinity attempts reach the
                // finiteness check instead of being stopped by the once-per-frame rule.
                instance.developmentFollowFrame = -1;
                valid &= !instance.DevelopmentFollowWeaponTrail(generation, new Vector3(float.NaN, 0f, 0f)) &&
                    !instance.DevelopmentFollowWeaponTrail(generation, new Vector3(0f, float.PositiveInfinity, 0f)) &&
                    instance.transform.position == unchanged;
                checks++;
                // Only the first system is switched to other spaces, which is enough to fail the
                // all-systems check. The finally blocks put the authored settings back, because
                // this clone returns to the pool.
                ParticleSystem trailParticle = instance.particles[0];
                ParticleSystem.MainModule mainModule = trailParticle.main;
                ParticleSystemSimulationSpace originalSpace = mainModule.simulationSpace;
                try
                {
                    mainModule.simulationSpace = ParticleSystemSimulationSpace.World;
                    valid &= !instance.DevelopmentCanFollowWeaponTrail(generation);
                    checks++;
                    mainModule.simulationSpace = ParticleSystemSimulationSpace.Custom;
                    valid &= !instance.DevelopmentCanFollowWeaponTrail(generation);
                    checks++;
                }
                finally
                {
                    mainModule.simulationSpace = originalSpace;
                }

                ParticleSystem.TrailModule trailModule = trailParticle.trails;
                bool originalEnabled = trailModule.enabled;
                bool originalWorldSpace = trailModule.worldSpace;
                try
                {
                    trailModule.enabled = true;
                    trailModule.worldSpace = true;
                    valid &= !instance.DevelopmentCanFollowWeaponTrail(generation);
                    checks++;
                }
                finally
                {
                    trailModule.worldSpace = originalWorldSpace;
                    trailModule.enabled = originalEnabled;
                }

                // Deactivating a playing instance runs OnDisable, which releases it into the pool.
                // Re-enabling it does not restart play, so the Release that follows only performs
                // its throttle restore and returns early.
                instance.gameObject.SetActive(false);
                valid &= !instance.DevelopmentCanFollowWeaponTrail(generation);
                instance.gameObject.SetActive(true);
                checks++;
                instance.Release();
                valid &= !instance.DevelopmentCanFollowWeaponTrail(generation);
                checks++;

                developmentLastSpawn = null;
                // The just-released instance is on top of its stack, so this spawn should return
                // the same object with a new generation. The old handle must fail and the position
                // must be the new anchor.
                TrySpawn(CombatVfxSlot.WeaponTrail, anchor, Quaternion.identity, Vector3.one, Color.white,
                    0.16f, 0f, null, 1f, 1f, 1f);
                valid &= developmentLastSpawn == instance && instance.developmentPlayGeneration != generation &&
                    !instance.DevelopmentFollowWeaponTrail(generation, unchanged) && instance.transform.position == anchor;
                checks++;
                // Play cleared the follow frame, so the new generation may follow again within
                // this same frame.
                valid &= instance.DevelopmentFollowWeaponTrail(instance.developmentPlayGeneration, unchanged);
                checks++;
            }
            finally
            {
                instance.Release();
                developmentLastSpawn = null;
            }

            return valid;
        }

        /// <summary>
        /// Spawns an Impact effect far below the scene and checks each relocation guard: the
        /// spawn-frame move itself, stale generation, a later frame, non-local space, world-space
        /// trails, release and reuse.
        /// </summary>
        internal static bool DevelopmentValidateLocalRelocationGuards(out int checks)
        {
            checks = 0;
            developmentLastSpawn = null;
            TrySpawn(CombatVfxSlot.Impact, Vector3.down * 1000f, Quaternion.identity, Vector3.one,
                Color.white, 0.16f, 0f, null, 1f, 1f, 1f);
            AuthoredCombatVfx instance = developmentLastSpawn;
            if (instance == null || !instance.DevelopmentCanRelocateLocalParticles(instance.developmentPlayGeneration))
            {
                return false;
            }

            int generation = instance.developmentPlayGeneration;
            int spawnFrame = instance.developmentSpawnFrame;
            Vector3 spawnPosition = instance.transform.position;
            float remainingBefore = instance.remaining;
            bool valid = true;
            try
            {
                // Particle counts read before and after the move show that relocation neither
                // clears nor re-emits particles.
                instance.DevelopmentReadParticleState(generation, out int countBefore, out int _);
                valid &= instance.DevelopmentRelocateLocalParticles(generation, spawnPosition + Vector3.right) &&
                    instance.transform.position == spawnPosition + Vector3.right &&
                    instance.remaining == remainingBefore;
                checks++;
                instance.DevelopmentReadParticleState(generation, out int countAfter, out int _);
                valid &= countBefore == countAfter;
                checks++;
                Vector3 unchanged = instance.transform.position;
                valid &= !instance.DevelopmentRelocateLocalParticles(generation - 1, spawnPosition) &&
                    instance.transform.position == unchanged;
                checks++;
                // Shifting the recorded spawn frame back one frame makes the instance look older
                // without waiting for a real frame.
                instance.developmentSpawnFrame = spawnFrame - 1;
                valid &= !instance.DevelopmentRelocateLocalParticles(generation, spawnPosition) &&
                    instance.transform.position == unchanged;
                checks++;
                instance.developmentSpawnFrame = spawnFrame;

                ParticleSystem particle = instance.particles[0];
                ParticleSystem.MainModule mainModule = particle.main;
                ParticleSystemSimulationSpace originalSpace = mainModule.simulationSpace;
                try
                {
                    mainModule.simulationSpace = ParticleSystemSimulationSpace.World;
                    valid &= !instance.DevelopmentRelocateLocalParticles(generation, spawnPosition) &&
                        instance.transform.position == unchanged;
                    checks++;
                    // The Custom case calls the Can check directly, since that is the guard doing
                    // the refusing.
                    mainModule.simulationSpace = ParticleSystemSimulationSpace.Custom;
                    valid &= !instance.DevelopmentCanRelocateLocalParticles(generation);
                    checks++;
                }
                finally
                {
                    mainModule.simulationSpace = originalSpace;
                }

                ParticleSystem.TrailModule trailModule = particle.trails;
                bool originalEnabled = trailModule.enabled;
                bool originalWorldSpace = trailModule.worldSpace;
                try
                {
                    trailModule.enabled = true;
                    trailModule.worldSpace = true;
                    valid &= !instance.DevelopmentRelocateLocalParticles(generation, spawnPosition) &&
                        instance.transform.position == unchanged;
                    checks++;
                }
                finally
                {
                    trailModule.worldSpace = originalWorldSpace;
                    trailModule.enabled = originalEnabled;
                }

                // After release the old generation must fail; respawning pops the same instance
                // with a fresh generation at the original position.
                instance.Release();
                valid &= !instance.DevelopmentRelocateLocalParticles(generation, spawnPosition);
                checks++;
                developmentLastSpawn = null;
                TrySpawn(CombatVfxSlot.Impact, spawnPosition, Quaternion.identity, Vector3.one, Color.white,
                    0.16f, 0f, null, 1f, 1f, 1f);
                valid &= developmentLastSpawn == instance && instance.developmentPlayGeneration != generation &&
                    !instance.DevelopmentRelocateLocalParticles(generation, unchanged) &&
                    instance.transform.position == spawnPosition;
                checks++;
            }
            finally
            {
                instance.Release();
                developmentLastSpawn = null;
            }

            return valid;
        }

        /// <summary>
        /// Returns the fraction that brings one frame down to the limit. Example: delta 0.3 s with
        /// limit 1/120 gives about 0.0278; deltas at or below the limit, including 0, give 1.
        /// </summary>
        private static float DevelopmentSpawnStepFactor(float delta, float limit)
        {
            return delta > limit ? limit / delta : 1f;
        }

        /// <summary>
        /// Slows every system for the spawn frame so its first simulated step is at most limit ×
        /// the system's speed. It refuses when relocation would be refused, when a throttle is
        /// already active, or when the limit is not a positive finite number. Every system's delta
        /// and speed are checked before anything changes, so a refusal leaves the speeds untouched.
        /// </summary>
        internal bool DevelopmentLimitSpawnStep(int generation, float limit = 1f / 120f)
        {
            if (!DevelopmentCanRelocateLocalParticles(generation) || developmentStepGeneration >= 0 ||
                float.IsNaN(limit) || float.IsInfinity(limit) || limit <= 0f)
            {
                return false;
            }

            foreach (ParticleSystem particle in particles)
            {
                ParticleSystem.MainModule main = particle.main;
                float delta = main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                if (float.IsNaN(delta) || float.IsInfinity(delta) || delta < 0f ||
                    float.IsNaN(main.simulationSpeed) || float.IsInfinity(main.simulationSpeed))
                {
                    return false;
                }
            }

            if (developmentStepSpeeds == null || developmentStepSpeeds.Length != particles.Length)
            {
                developmentStepSpeeds = new float[particles.Length];
            }

            // Example: saved speed 3 and delta 0.033 s give factor 0.2525 and speed about 0.758,
            // so the frame advances about 0.025 s of system time, which is 1/120 × 3.
            developmentStepGeneration = generation;
            for (int index = 0; index < particles.Length; index++)
            {
                ParticleSystem.MainModule main = particles[index].main;
                developmentStepSpeeds[index] = main.simulationSpeed;
                float delta = main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                main.simulationSpeed = developmentStepSpeeds[index] * DevelopmentSpawnStepFactor(delta, limit);
            }

            Debug.Log($"[ContactSpawnStep] frame={Time.frameCount} generation={generation} " +
                $"delta={Time.deltaTime:F5} unscaledDelta={Time.unscaledDeltaTime:F5} " +
                $"limit={limit:F5} systems={particles.Length} developmentOnly=True manualSimulation=False");
            return true;
        }

        /// <summary>
        /// Undoes the throttle only for the generation that set it, and only while that generation
        /// is current. The index-aligned saved speeds are written back and destroyed systems are
        /// skipped. A second call returns false because the marker has already been reset to -1.
        /// </summary>
        private bool DevelopmentRestoreSpawnStep(int generation)
        {
            if (developmentStepGeneration < 0 || developmentStepGeneration != generation ||
                generation != developmentPlayGeneration)
            {
                return false;
            }

            developmentStepGeneration = -1;
            for (int index = 0; index < particles.Length; index++)
            {
                if (particles[index] != null)
                {
                    ParticleSystem.MainModule main = particles[index].main;
                    main.simulationSpeed = developmentStepSpeeds[index];
                }
            }

            developmentStepRestoredFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Runs every frame, so a throttle set on the spawn frame is undone before that frame ends.
        /// </summary>
        private void LateUpdate()
        {
            DevelopmentRestoreSpawnStep(developmentPlayGeneration);
        }

        /// <summary>
        /// Only meaningful on the spawn frame. It passes when the throttle has already been
        /// restored on that frame and every system has live particles whose oldest age is within
        /// 1/120 × the saved speed plus 0.001 (for speed 3, at most 0.026 s). With no systems, the
        /// result is just the restore check.
        /// </summary>
        internal bool DevelopmentReadSpawnStep(int generation)
        {
            if (generation != developmentPlayGeneration || developmentSpawnFrame != Time.frameCount ||
                !playing || !gameObject.activeInHierarchy)
            {
                return false;
            }

            bool restored = developmentStepGeneration < 0 && developmentStepRestoredFrame == developmentSpawnFrame;
            bool passed = restored;
            for (int index = 0; index < particles.Length; index++)
            {
                ParticleSystem particle = particles[index];
                float speed = developmentStepSpeeds != null ? developmentStepSpeeds[index] : particle.main.simulationSpeed;
                int capacity = Mathf.Max(1, particle.main.maxParticles);
                if (developmentAppearanceBuffer == null || developmentAppearanceBuffer.Length < capacity)
                {
                    developmentAppearanceBuffer = new ParticleSystem.Particle[capacity];
                }

                int count = particle.GetParticles(developmentAppearanceBuffer);
                float maxAge = 0f;
                for (int i = 0; i < count; i++)
                {
                    maxAge = Mathf.Max(maxAge, developmentAppearanceBuffer[i].startLifetime -
                        developmentAppearanceBuffer[i].remainingLifetime);
                }

                bool agePassed = count > 0 && maxAge > 0f && maxAge <= DevelopmentSpawnStepLimit * speed + 0.001f;
                bool speedRestored = Mathf.Approximately(particle.main.simulationSpeed, speed);
                passed &= agePassed && speedRestored;
                Debug.Log($"[ContactSpawnStepResult] frame={Time.frameCount} system={particle.name} " +
                    $"particles={count} ageMax={maxAge:F5} restored={restored} speedRestored={speedRestored} " +
                    $"agePassed={agePassed} firstPixelNotProven=True");
            }

            return passed;
        }

        /// <summary>
        /// Spawns an Impact effect at playback speed 3 and checks the factor math, invalid limits,
        /// single activation, restore matching, unchanged counts and countdown, the restore on
        /// release, and the speed reset when the clone is reused at speed 1.
        /// </summary>
        internal static bool DevelopmentValidateSpawnStepGuards(out int checks)
        {
            checks = 0;
            developmentLastSpawn = null;
            TrySpawn(CombatVfxSlot.Impact, Vector3.down * 1000f, Quaternion.identity, Vector3.one,
                Color.white, 0.16f, 0f, null, 1f, 1f, 3f);
            AuthoredCombatVfx instance = developmentLastSpawn;
            if (instance == null) return false;
            int generation = instance.developmentPlayGeneration;
            float remainingBefore = instance.remaining;
            bool valid = true;
            try
            {
                valid &= Mathf.Approximately(DevelopmentSpawnStepFactor(0.3f, DevelopmentSpawnStepLimit),
                    DevelopmentSpawnStepLimit / 0.3f);
                checks++;
                valid &= DevelopmentSpawnStepFactor(0.004f, DevelopmentSpawnStepLimit) == 1f &&
                    DevelopmentSpawnStepFactor(0f, DevelopmentSpawnStepLimit) == 1f;
                checks++;
                valid &= !instance.DevelopmentLimitSpawnStep(generation - 1, DevelopmentSpawnStepLimit) &&
                    !instance.DevelopmentLimitSpawnStep(generation, float.NaN) &&
                    !instance.DevelopmentLimitSpawnStep(generation, float.PositiveInfinity) &&
                    !instance.DevelopmentLimitSpawnStep(generation, 0f);
                checks++;
                instance.DevelopmentReadParticleState(generation, out int countBefore, out int _);
                // The second limit call must fail because a throttle is already active for this
                // generation.
                valid &= instance.DevelopmentLimitSpawnStep(generation, DevelopmentSpawnStepLimit) &&
                    !instance.DevelopmentLimitSpawnStep(generation, DevelopmentSpawnStepLimit);
                checks++;
                valid &= !instance.DevelopmentRestoreSpawnStep(generation - 1);
                checks++;
                instance.DevelopmentReadParticleState(generation, out int countAfter, out int _);
                valid &= countBefore == countAfter && instance.remaining == remainingBefore;
                checks++;
                valid &= instance.DevelopmentRestoreSpawnStep(generation) &&
                    !instance.DevelopmentRestoreSpawnStep(generation);
                checks++;
                for (int index = 0; index < instance.particles.Length; index++)
                {
                    // After the restore, each system must be back at its authored speed times the
                    // playback speed of 3 that Play applied.
                    valid &= Mathf.Approximately(instance.particles[index].main.simulationSpeed,
                        instance.particleDefaults[index].Speed * 3f);
                }
                checks++;
                // Release restores the throttle as its first step, so the marker is cleared and
                // the speeds are back at three times the defaults even though play has ended.
                valid &= instance.DevelopmentLimitSpawnStep(generation, DevelopmentSpawnStepLimit);
                instance.Release();
                valid &= instance.developmentStepGeneration == -1 &&
                    !instance.DevelopmentLimitSpawnStep(generation, DevelopmentSpawnStepLimit);
                checks++;
                for (int index = 0; index < instance.particles.Length; index++)
                {
                    valid &= Mathf.Approximately(instance.particles[index].main.simulationSpeed,
                        instance.particleDefaults[index].Speed * 3f);
                }

                developmentLastSpawn = null;
                // A respawn at speed 1 runs Apply again, so the speeds must return to the plain
                // defaults, and the old generation can neither restore nor limit.
                TrySpawn(CombatVfxSlot.Impact, Vector3.down * 1000f, Quaternion.identity, Vector3.one,
                    Color.white, 0.16f, 0f, null, 1f, 1f, 1f);
                valid &= developmentLastSpawn == instance && instance.developmentPlayGeneration != generation &&
                    !instance.DevelopmentRestoreSpawnStep(generation) &&
                    !instance.DevelopmentLimitSpawnStep(generation, DevelopmentSpawnStepLimit);
                for (int index = 0; index < instance.particles.Length; index++)
                {
                    valid &= Mathf.Approximately(instance.particles[index].main.simulationSpeed,
                        instance.particleDefaults[index].Speed);
                }
                checks++;
            }
            finally
            {
                instance.Release();
                developmentLastSpawn = null;
            }

            return valid;
        }

        /// <summary>
        /// Development-only assertion.
        /// </summary>
        public static IEnumerator DevelopmentValidateCompactBurstReuse(
            System.Action<bool> completed, CombatVfxSlot slot = CombatVfxSlot.Burst)
        {
            // Runs three spawns of one slot below the scene: a compact one (0.75 scale, 35%
            // density, triple speed), a normal delayed one that should reuse that same pooled
            // clone, and a delayed compact one left running to confirm it expires by itself.
            var position = new Vector3(0f, -1000f, 0f);
            developmentLastSpawn = null;
            TrySpawn(slot, position, Quaternion.identity, Vector3.one * 0.75f, Color.cyan,
                0.22f, 0f, null, 1f, 0.35f, 3f);
            AuthoredCombatVfx compact = developmentLastSpawn;
            // The compact spawn passes only if every system runs at three times its authored speed
            // and every burst count is 35% of its authored maximum.
            bool reduced = compact != null && compact.particles.Length > 0;
            if (reduced)
            {
                for (int i = 0; i < compact.particles.Length; i++)
                {
                    var emission = compact.particles[i].emission;
                    ParticleDefaults baseline = compact.particleDefaults[i];
                    reduced &= Mathf.Approximately(compact.particles[i].main.simulationSpeed,
                        baseline.Speed * 3f);
                    for (int burstIndex = 0; burstIndex < baseline.Bursts.Length; burstIndex++)
                        reduced &= Mathf.Approximately(emission.GetBurst(burstIndex).count.constantMax,
                            baseline.Bursts[burstIndex].count.constantMax * 0.35f);
                }
            }
            // The countdown is read before release; with no instance, 99 is used so the lifetime
            // check below fails.
            float remaining = compact != null ? compact.remaining : 99f;
            if (compact != null) compact.Release();

            developmentLastSpawn = null;
            // Age 0.12 s at default speed and density. The stack should hand back the compact
            // clone, and its particles should sit within 0.025 s of that age.
            TrySpawn(slot, position, Quaternion.identity, Vector3.one,
                Color.cyan, 0.22f, 0.12f);
            AuthoredCombatVfx normal = developmentLastSpawn;
            bool restored = normal != null && normal == compact;
            if (restored)
            {
                // A reused compact instance must not retain its reduced burst budget.
                for (int i = 0; i < normal.particles.Length; i++)
                {
                    ParticleDefaults baseline = normal.particleDefaults[i];
                    restored &= Mathf.Approximately(normal.particles[i].main.simulationSpeed,
                        baseline.Speed);
                    for (int burstIndex = 0; burstIndex < baseline.Bursts.Length; burstIndex++)
                        restored &= Mathf.Approximately(normal.particles[i].emission
                            .GetBurst(burstIndex).count.constantMax,
                            baseline.Bursts[burstIndex].count.constantMax);
                }
            }
            bool seek = normal != null && normal.particles.Length > 0 &&
                Mathf.Abs(normal.particles[0].time - 0.12f) < 0.025f;
            if (normal != null) normal.Release();

            developmentLastSpawn = null;
            // Delayed compact spawn at age 0.05 s; system time is divided by 3 because it runs at
            // triple speed.
            TrySpawn(slot, position, Quaternion.identity, Vector3.one * 0.75f, Color.cyan,
                0.22f, 0.05f, null, 1f, 0.35f, 3f);
            AuthoredCombatVfx delayed = developmentLastSpawn;
            int delayedGeneration = delayed != null ? delayed.developmentPlayGeneration : -1;
            bool compactSeek = delayed != null && delayed.particles.Length > 0 &&
                Mathf.Abs(delayed.particles[0].time / 3f - 0.05f) < 0.025f;
            // 0.4 s is well beyond the scaled lifetime of this effect, so Update should have
            // released it by the time the wait ends.
            yield return new WaitForSeconds(0.4f);
            // The release has happened once the released generation has caught up with the
            // generation recorded at spawn.
            bool expired = delayed != null && !(delayed.developmentReleasedGeneration < delayedGeneration);
            // Recomputes the TrySpawn lifetime formula for a 0.22 s request at speed 3, which is
            // the ceiling the compact countdown has to stay within.
            var expectedLifetime = Mathf.Max(0.22f, catalog.Get(slot).Lifetime) *
                CombatVfxQuality.Active.LifetimeScale / 3f;
            bool passed = reduced && remaining <= expectedLifetime + 0.001f && expired &&
                restored && seek && compactSeek;
            Debug.Log($"[WardenCompactVfx] slot={slot} density={reduced} lifetime={remaining:F3} " +
                $"expired={expired} pooledRestore={restored} delayedNormal={seek} " +
                $"delayedCompact={compactSeek} passed={passed}");
            // Reports the combined result to the caller once, after the wait.
            completed(passed);
        }

        /// <summary>
        /// Sets the start color on every system, which affects particles emitted from now on. Each
        /// renderer with a material gets the color in _BaseColor or else _Color, and emission set
        /// to the color times 1.25 × emissionScale (0.5 gives 0.625×). Reading the renderer's
        /// existing block first keeps its other overrides.
        /// </summary>
        private void ApplyTint(Color color, float emissionScale)
        {
            block ??= new MaterialPropertyBlock();
            foreach (ParticleSystem ps in particles)
            {
                var main = ps.main;
                main.startColor = color;
            }

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || renderer.sharedMaterial == null)
                {
                    continue;
                }

                int colorId = renderer.sharedMaterial.HasProperty(BaseColorId) ? BaseColorId :
                    renderer.sharedMaterial.HasProperty(ColorId) ? ColorId : 0;
                renderer.GetPropertyBlock(block);
                if (colorId != 0)
                {
                    block.SetColor(colorId, color);
                }

                if (renderer.sharedMaterial.HasProperty(EmissionColorId))
                {
                    block.SetColor(EmissionColorId, color * (1.25f * emissionScale));
                }

                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Ends a throttle that is still active after the spawn frame, then counts down in scaled
        /// time and releases once the countdown reaches zero or below.
        /// </summary>
        private void Update()
        {
            if (developmentStepGeneration >= 0 && developmentSpawnFrame != Time.frameCount)
                DevelopmentRestoreSpawnStep(developmentPlayGeneration);
            if (!playing) return;
            remaining -= Time.deltaTime;
            if (remaining <= 0f)
            {
                Release();
            }
        }

        /// <summary>
        /// Deactivating a playing effect, directly or through a parent, ends it and returns it to
        /// the pool.
        /// </summary>
        private void OnDisable()
        {
            if (playing)
            {
                Release();
            }
        }

        /// <summary>
        /// The throttle restore runs before the playing check, so it happens even for an instance
        /// that has already ended.
        /// </summary>
        private void Release()
        {
            DevelopmentRestoreSpawnStep(developmentPlayGeneration);
            if (!playing)
            {
                return;
            }

            // playing is cleared before SetActive(false), so the OnDisable that deactivation
            // triggers sees a finished effect and does not release it a second time. The budget is
            // returned once for each play.
            playing = false;
            foreach (ParticleSystem ps in particles)
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            developmentReleasedGeneration = developmentPlayGeneration;
            gameObject.SetActive(false);
            CombatVfxBudget.Release();
            if (sourcePrefab != null)
            {
                if (!Pools.TryGetValue(sourcePrefab, out Stack<AuthoredCombatVfx> pool))
                {
                    Pools[sourcePrefab] = pool = new Stack<AuthoredCombatVfx>();
                }

                pool.Push(this);
            }
        }

        /// <summary>
        /// Snapshot of a system's authored speed, emission rates and bursts, taken once per clone.
        /// Every play rescales from it, so changes never compound.
        /// </summary>
        private sealed class ParticleDefaults
        {
            public readonly float Speed;
            public readonly ParticleSystem.MinMaxCurve RateTime;
            public readonly ParticleSystem.MinMaxCurve RateDistance;
            public readonly ParticleSystem.Burst[] Bursts;

            public ParticleDefaults(ParticleSystem particle)
            {
                Speed = particle.main.simulationSpeed;
                ParticleSystem.EmissionModule emission = particle.emission;
                RateTime = emission.rateOverTime;
                RateDistance = emission.rateOverDistance;
                // The array is sized to the current burst count, so GetBursts copies every
                // authored burst.
                Bursts = new ParticleSystem.Burst[emission.burstCount];
                emission.GetBursts(Bursts);
            }

            /// <summary>
            /// Example: an authored burst maximum of 20 with density 0.35 becomes 7, and authored
            /// speed 1 with playback 3 becomes 3. Bursts are structs, so the copies are changed and
            /// written back by index.
            /// </summary>
            public void Apply(ParticleSystem particle, float density, float speed)
            {
                ParticleSystem.MainModule main = particle.main;
                main.simulationSpeed = Speed * speed;
                ParticleSystem.EmissionModule emission = particle.emission;
                emission.rateOverTime = Scale(RateTime, density);
                emission.rateOverDistance = Scale(RateDistance, density);
                for (int index = 0; index < Bursts.Length; index++)
                {
                    ParticleSystem.Burst burst = Bursts[index];
                    burst.count = Scale(burst.count, density);
                    emission.SetBurst(index, burst);
                }
            }

            /// <summary>
            /// Scaling the constants and the curve multiplier covers constant, two-constant and
            /// curve modes alike. The curve arrives as a struct copy, so the stored default is not
            /// changed.
            /// </summary>
            private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve curve, float scale)
            {
                curve.constantMin *= scale;
                curve.constantMax *= scale;
                curve.curveMultiplier *= scale;
                return curve;
            }
        }
    }
}
