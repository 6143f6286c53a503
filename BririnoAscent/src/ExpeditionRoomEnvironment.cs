/*
 * Dresses the expedition arena with scenery for each room, either from a prefab or built in code.
 * On top of that scenery it runs four timed effects: a rotating route portal, a Rift Warden
 * arrival sequence in the prism sanctum, a specialist purification ring and a lit hero
 * introduction stage. EnterRoom replaces the room dressing under one root, while each effect owns
 * a separate root that its Play method builds and its End or Clear method destroys. Update drives
 * every animation with unscaled time, so the effects keep moving while the game's time scale is
 * zero. Counters and readiness properties report how many parts were built and how often each
 * effect ran.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Every generated object is parented under this component's transform, so moving it moves the
    /// whole arena.
    /// </summary>
    public sealed class ExpeditionRoomEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Root of the current room's scenery. EnterRoom destroys and recreates it, and the sanctum
        /// arrival objects are built under it, so they go away with it.
        /// </summary>
        private Transform detailRoot;
        private Transform portalRoot;
        /// <summary>
        /// Seconds the current portal has existed, used by the sine that makes its scale breathe.
        /// It is reset whenever a new portal is prepared.
        /// </summary>
        private float portalPulse;
        private Transform sanctumArrivalRoot;
        private Transform sanctumArrivalSeal;
        /// <summary>
        /// World point that the arrival beams and descent seal aim at, set 1.45 units above the
        /// target passed to PlayBossArrival.
        /// </summary>
        private Vector3 sanctumArrivalTarget;
        /// <summary>
        /// Seconds left in the arrival sequence. Zero means idle, and the countdown is clamped so
        /// it lands on zero exactly.
        /// </summary>
        private float sanctumArrivalRemaining;
        private const float SanctumArrivalDuration = 2.2f;
        /// <summary>
        /// Set from a command-line flag when the sanctum is built. It switches the arrival beams to
        /// brighter, wider beams that run all the way to the target instead of stopping on the
        /// floor short of it.
        /// </summary>
        private bool developmentLegacyArrivalBeams;
        private Transform specialistPurificationRoot;
        private float specialistPurificationRemaining;
        private const float SpecialistPurificationDuration = 1.45f;
        private Transform heroIntroStageRoot;
        private Light heroIntroKeyLight;
        private Light heroIntroRimLight;
        /// <summary>
        /// Seconds of stage animation left. The stage objects outlive this timer and stay until
        /// EndHeroIntroStage.
        /// </summary>
        private float heroIntroStageRemaining;

        public EnemyArchetype BossArenaArchetype => bossArchetype;
        public string BossArenaDisplayName => bossArchetype == EnemyArchetype.RiftWarden ? "PRISM SANCTUM" : "SWARM THRONE";
        /// <summary>
        /// Counts renderers under the room root including inactive ones, so hidden arrival beams
        /// and the hidden arrival root still add to the total.
        /// </summary>
        public int BossArenaVisualParts => detailRoot != null ? detailRoot.GetComponentsInChildren<Renderer>(true).Length : 0;
        /// <summary>
        /// The shown sanctum build alone creates 51 renderers: 1 shadow, 4 steps, 1 dais, 5 crown
        /// prisms, 18 obelisk parts, 8 floor runes, 6 beams and 8 seal rays. The 24 threshold is
        /// therefore met once BuildPrismSanctum has run.
        /// </summary>
        public bool PrismSanctumReady => bossArchetype == EnemyArchetype.RiftWarden && detailRoot != null && BossArenaVisualParts >= 24;
        public bool RiftWardenArrivalActive => sanctumArrivalRemaining > 0f;
        /// <summary>
        /// Runs from 0 to 1 across the 2.2 second sequence. For example, 1.1 seconds remaining
        /// gives 1 - 1.1 / 2.2 = 0.5, and an idle sequence reports 1.
        /// </summary>
        public float RiftWardenArrivalProgress => RiftWardenArrivalActive ? 1f - sanctumArrivalRemaining / SanctumArrivalDuration : 1f;
        public int RiftWardenArrivalSequence { get; private set; }
        public int ActiveArrivalBeams
        {
            // Counts beams by their own active flag, which AnimateRiftWardenArrival sets on every
            // beam each frame while the sequence runs.
            get { int count = 0; foreach (var beam in sanctumArrivalBeams) if (beam != null && beam.gameObject.activeSelf) count++; return count; }
        }
        public bool SpecialistPurificationActive => specialistPurificationRoot != null && specialistPurificationRemaining > 0f;
        public int SpecialistPurificationSequence { get; private set; }
        /// <summary>
        /// Bit set of the specialist archetypes purified so far: 1 for Moonwell Corruptor, 2 for
        /// Vault Custodian, 4 for Trial Champion. This class only adds bits and never clears them.
        /// </summary>
        public int SpecialistPurificationMask { get; private set; }
        public int SpecialistPurificationVisualParts { get; private set; }
        /// <summary>
        /// The threshold of 10 or 14 equals exactly what PlayHeroIntroStage builds: a dais and an
        /// inner seal plus 8 rays on mobile or 12 elsewhere. Removing any stage piece makes this
        /// report false.
        /// </summary>
        public bool HeroIntroStageReady => heroIntroStageRoot != null && heroIntroStageRoot.gameObject.activeSelf && heroIntroStageRoot.GetComponentsInChildren<Renderer>(true).Length >= (Application.isMobilePlatform ? 10 : 14) && HeroIntroLightingReady;
        /// <summary>
        /// Readiness also requires both lights to be enabled and shadowless, matching how
        /// PlayHeroIntroStage configures them.
        /// </summary>
        public bool HeroIntroLightingReady => heroIntroKeyLight != null && heroIntroRimLight != null && heroIntroKeyLight.enabled && heroIntroRimLight.enabled && heroIntroKeyLight.shadows == LightShadows.None && heroIntroRimLight.shadows == LightShadows.None;
        public int HeroIntroStageVisualParts => heroIntroStageRoot != null ? heroIntroStageRoot.GetComponentsInChildren<Renderer>(true).Length : 0;
        public HeroRoleId HeroIntroStageRole { get; private set; }
        public int HeroIntroStagePresentations { get; private set; }
        public int HeroIntroStageEnds { get; private set; }
        /// <summary>
        /// The first entry passes depth 1 and clears any leftover portal, unlike later EnterRoom
        /// calls, which keep the portal by default.
        /// </summary>
        public void Initialize(ExpeditionRoomDefinition room) => EnterRoom(room, 1, false);

        /// <summary>
        /// Builds a fresh portal tinted with the destination room's colour. Any earlier portal is
        /// destroyed first, so only one exists at a time.
        /// </summary>
        public void PreparePortal(ExpeditionRoomDefinition destination)
        {
            ClearPortal();
            portalPulse = 0f;
            portalRoot = new GameObject("Rift Route Portal").transform; portalRoot.SetParent(transform, false); portalRoot.localPosition = Vector3.up * 0.08f;
            // Twenty flat runes spaced every 18 degrees on a ring of radius 2.15, each turned to
            // lie along the ring.
            for (int index = 0; index < 20; index++)
            {
                float angle = index * Mathf.PI * 2f / 20f;
                var rune = Create(portalRoot, PrimitiveType.Cube, "Portal Rune", new Vector3(Mathf.Cos(angle) * 2.15f, 0.05f, Mathf.Sin(angle) * 2.15f), new Vector3(0.32f, 0.06f, 0.12f), destination.Color, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f), 1.7f);
                rune.AddComponent<RiftTempleMotion>().Configure(0.035f, 0.8f + index * 0.02f, 0f);
            }
            // Six upright shards on an inner ring of radius 1.35. Even indices sit at height 0.7
            // and odd ones at 1.02, and the rotation and motion settings grow with the index.
            for (int index = 0; index < 6; index++)
            {
                float angle = index * Mathf.PI * 2f / 6f;
                var shard = Create(portalRoot, PrimitiveType.Cube, "Portal Shard", new Vector3(Mathf.Cos(angle) * 1.35f, 0.7f + index % 2 * 0.32f, Mathf.Sin(angle) * 1.35f), new Vector3(0.14f, 0.58f, 0.14f), destination.Color, Quaternion.Euler(index * 17f, index * 39f, index * 11f), 1.9f);
                shard.AddComponent<RiftTempleMotion>().Configure(0.13f, 0.9f + index * 0.08f, 26f + index * 3f);
            }
        }

        /// <summary>
        /// Replaces the scenery for the given room. Boss rooms take the supplied boss archetype and
        /// every other room falls back to SwarmHeart; this choice decides both the arena name and
        /// whether the prism sanctum is built.
        /// </summary>
        public void EnterRoom(ExpeditionRoomDefinition room, int depth, bool keepPortal = true, EnemyArchetype encounterBossArchetype = EnemyArchetype.SwarmHeart)
        {
            // Stops any running purification first, so its ring does not carry over into the new
            // room.
            EndSpecialistPurification();
            bossArchetype = room.Type == ExpeditionRoomType.Boss
                ? encounterBossArchetype
                : EnemyArchetype.SwarmHeart;
            // Destroy takes effect at the end of the frame, but the field is pointed at the new
            // root right away, so part counts read after this call see only the new room.
            if (detailRoot != null) Destroy(detailRoot.gameObject);
            // Must run after bossArchetype is set, because the boss display name depends on it.
            string displayName = room.Type == ExpeditionRoomType.Boss ? BossArenaDisplayName : room.DisplayName;
            detailRoot = new GameObject($"Room Dressing {depth} - {displayName}").transform;
            detailRoot.SetParent(transform, false);
            // Looks up a prefab named after the room type, for example Environment/Rooms/Boss for
            // a boss room.
            var prefab = Resources.Load<GameObject>($"Environment/Rooms/{room.Type}");
            bool usePrism = room.Type == ExpeditionRoomType.Boss && bossArchetype == EnemyArchetype.RiftWarden;
            // The Rift Warden arena is always built in code, even when a boss prefab exists,
            // because PlayBossArrival needs the arrival objects that BuildPrismSanctum creates.
            // Any other room is built in code only when no prefab loads.
            if (prefab != null && !usePrism)
            {
                var visual = Instantiate(prefab, detailRoot);
                visual.name = displayName + " Environment";
                CameraOccluder.RegisterHierarchy(visual);
            }
            else BuildPrototype(room);
            // keepPortal lets the route portal survive a room change; passing false removes it.
            if (!keepPortal) ClearPortal();
        }
        public void CompletePortal() => ClearPortal();

        private void Update()
        {
            // The portal spins at 34 degrees per second and its scale swings up to 7 percent
            // either way, one pulse every 2π/7 ≈ 0.9 seconds.
            if (portalRoot != null)
            {
                portalPulse += Time.unscaledDeltaTime;
                portalRoot.Rotate(Vector3.up, 34f * Time.unscaledDeltaTime, Space.Self);
                portalRoot.localScale = Vector3.one * (1f + Mathf.Sin(portalPulse * 7f) * 0.07f);
            }
            // Each animate method returns early when its effect is idle, so all three can run
            // every frame.
            AnimateRiftWardenArrival();
            AnimateSpecialistPurification();
            AnimateHeroIntroStage();
        }

        /// <summary>
        /// Starts a fresh stage under the hero, replacing any earlier one. Durations below 0.1
        /// seconds are raised to 0.1, and a missing hero puts the stage at the arena origin.
        /// </summary>
        public void PlayHeroIntroStage(HeroRoleId role, Transform hero, float duration)
        {
            EndHeroIntroStage();
            HeroIntroStageRole = role;
            heroIntroStageRemaining = Mathf.Max(0.1f, duration);
            HeroIntroStagePresentations++;
            var accent = HeroRoleCatalog.Get(role).AccentColor;
            heroIntroStageRoot = new GameObject("Hero Introduction Stage").transform;
            heroIntroStageRoot.SetParent(transform, false);
            // Only the hero's horizontal position is used; the stage always sits just above the
            // floor.
            heroIntroStageRoot.position = hero != null ? new Vector3(hero.position.x, 0.02f, hero.position.z) : Vector3.up * 0.02f;

            Create(heroIntroStageRoot, PrimitiveType.Cylinder, "Intro Shadow Dais", new Vector3(0f, 0.018f, 0f), new Vector3(5.4f, 0.028f, 5.4f), new Color(0.012f, 0.018f, 0.048f));
            Create(heroIntroStageRoot, PrimitiveType.Cylinder, "Intro Inner Seal", new Vector3(0f, 0.052f, 0f), new Vector3(1.35f, 0.012f, 1.35f), Color.Lerp(new Color(0.018f, 0.025f, 0.065f), accent, 0.18f), glow: 0.22f);
            // Mobile builds get 8 rays instead of 12, which HeroIntroStageReady relies on when it
            // counts parts.
            int rays = Application.isMobilePlatform ? 8 : 12;
            for (int index = 0; index < rays; index++)
            {
                float angle = index * Mathf.PI * 2f / rays;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Create(heroIntroStageRoot, PrimitiveType.Cube, "Intro Role Ring", direction * 2.42f + Vector3.up * 0.052f, new Vector3(0.42f, 0.018f, 0.065f), Color.Lerp(accent, Color.white, 0.12f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f), 0.46f);
            }

            var keyLightObject = new GameObject("Hero Introduction Key Light"); keyLightObject.transform.SetParent(heroIntroStageRoot, false); keyLightObject.transform.localPosition = new Vector3(0f, 2.7f, -1.15f);
            // The key and rim intensities set here are repeated in AnimateHeroIntroStage, which
            // rewrites them every frame, so a change must be made in both places.
            heroIntroKeyLight = keyLightObject.AddComponent<Light>(); heroIntroKeyLight.type = LightType.Point; heroIntroKeyLight.color = Color.Lerp(accent, Color.white, 0.18f); heroIntroKeyLight.intensity = Application.isMobilePlatform ? 1.65f : 3.2f; heroIntroKeyLight.range = 8.4f; heroIntroKeyLight.shadows = LightShadows.None;
            // The rim spot light sits behind and to one side of the stage and is aimed at a point
            // 1.05 units above the stage centre.
            var rimLightObject = new GameObject("Hero Introduction Rim Light"); rimLightObject.transform.SetParent(heroIntroStageRoot, false); rimLightObject.transform.localPosition = new Vector3(-2.6f, 2.35f, 1.7f); rimLightObject.transform.LookAt(heroIntroStageRoot.position + Vector3.up * 1.05f);
            heroIntroRimLight = rimLightObject.AddComponent<Light>(); heroIntroRimLight.type = LightType.Spot; heroIntroRimLight.color = Color.Lerp(accent, new Color(0.68f, 0.82f, 1f), 0.34f); heroIntroRimLight.intensity = Application.isMobilePlatform ? 2.2f : 3.4f; heroIntroRimLight.range = 9f; heroIntroRimLight.spotAngle = 64f; heroIntroRimLight.shadows = LightShadows.None;
        }
        /// <summary>
        /// Can be called with no stage present. The end counter rises only when a stage is actually
        /// destroyed, and the fields are cleared either way.
        /// </summary>
        public void EndHeroIntroStage()
        {
            heroIntroStageRemaining = 0f;
            if (heroIntroStageRoot != null) { HeroIntroStageEnds++; Destroy(heroIntroStageRoot.gameObject); }
            heroIntroStageRoot = null;
            heroIntroKeyLight = null;
            heroIntroRimLight = null;
        }
        private void AnimateHeroIntroStage()
        {
            // Once the timer reaches zero the stage stops turning and its lights hold their last
            // intensity, but the objects stay until EndHeroIntroStage.
            if (heroIntroStageRoot == null || heroIntroStageRemaining <= 0f) return;
            heroIntroStageRemaining = Mathf.Max(0f, heroIntroStageRemaining - Time.unscaledDeltaTime);
            // Bram's stage turns at 9 degrees per second and every other role's at 16.
            heroIntroStageRoot.Rotate(Vector3.up, (HeroIntroStageRole == HeroRoleId.Bram ? 9f : 16f) * Time.unscaledDeltaTime, Space.Self);
            // Emphasis swings between 0.88 and 1.0. The key light follows it while the rim light
            // uses 2 minus it (1.0 to 1.12), so one brightens as the other dims.
            float emphasis = 0.94f + Mathf.Sin(Time.unscaledTime * 3.2f) * 0.06f;
            if (heroIntroKeyLight != null) heroIntroKeyLight.intensity = (Application.isMobilePlatform ? 1.65f : 3.2f) * emphasis;
            if (heroIntroRimLight != null) heroIntroRimLight.intensity = (Application.isMobilePlatform ? 2.2f : 3.4f) * (2f - emphasis);
        }

        /// <summary>
        /// Starts the 2.2 second Warden descent. It does nothing unless the archetype is RiftWarden
        /// and the prism sanctum has been built, and calling it again mid-sequence restarts the
        /// timer.
        /// </summary>
        public void PlayBossArrival(EnemyArchetype archetype, Vector3 worldTarget)
        {
            if (archetype != EnemyArchetype.RiftWarden || !PrismSanctumReady || sanctumArrivalRoot == null) return;
            bossArchetype = archetype;
            sanctumArrivalTarget = worldTarget + Vector3.up * 1.45f;
            sanctumArrivalRemaining = SanctumArrivalDuration;
            RiftWardenArrivalSequence++;
            sanctumArrivalRoot.gameObject.SetActive(true);
            // The seal and beams start hidden; AnimateRiftWardenArrival turns them on as the phase
            // reaches their windows.
            if (sanctumArrivalSeal != null) sanctumArrivalSeal.gameObject.SetActive(false);
            foreach (var beam in sanctumArrivalBeams) if (beam != null) beam.gameObject.SetActive(false);
        }

        /// <summary>
        /// Replaces any running purification with one for the given specialist. Any other archetype
        /// only ends the current effect and leaves the counters and mask untouched.
        /// </summary>
        public void PlaySpecialistPurification(EnemyArchetype archetype, Vector3 worldTarget)
        {
            EndSpecialistPurification();
            int mask = archetype switch
            {
                EnemyArchetype.MoonwellCorruptor => 1,
                EnemyArchetype.VaultCustodian => 2,
                EnemyArchetype.TrialChampion => 4,
                _ => 0
            };
            if (mask == 0) return;
            // The mask collects the bit of each specialist seen, so after a Moonwell and a Trial
            // purification it holds 1 | 4 = 5.
            SpecialistPurificationSequence++; SpecialistPurificationMask |= mask; specialistPurificationRemaining = SpecialistPurificationDuration;
            // The default branch only serves TrialChampion, since every unmatched archetype has
            // already returned above.
            var accent = archetype switch { EnemyArchetype.MoonwellCorruptor => new Color(0.24f, 1f, 0.7f), EnemyArchetype.VaultCustodian => new Color(1f, 0.76f, 0.24f), _ => new Color(1f, 0.34f, 0.18f) };
            specialistPurificationRoot = new GameObject($"{archetype} Room Purification").transform; specialistPurificationRoot.SetParent(transform, false); specialistPurificationRoot.position = new Vector3(worldTarget.x, 0.055f, worldTarget.z);
            // Ray counts by archetype are Moonwell 10, Vault 8 and Trial 6. Vault runes sit on a
            // wider ring of radius 1.65, and Trial runes are longer.
            int ray = archetype == EnemyArchetype.MoonwellCorruptor ? 10 : archetype == EnemyArchetype.VaultCustodian ? 8 : 6;
            for (int index = 0; index < ray; index++)
            {
                float angle = index * Mathf.PI * 2f / ray;
                float distance = archetype == EnemyArchetype.VaultCustodian ? 1.65f : 1.48f;
                Vector3 scale = archetype == EnemyArchetype.TrialChampion ? new Vector3(0.72f, 0.025f, 0.085f) : new Vector3(0.46f, 0.025f, 0.09f);
                Create(specialistPurificationRoot, PrimitiveType.Cube, "Purification Rune", new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance), scale, Color.Lerp(accent, Color.white, index % 2 == 0 ? 0.16f : 0f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f), 2.1f);
            }
            int shards = archetype == EnemyArchetype.VaultCustodian ? 4 : 3;
            for (int index = 0; index < shards; index++)
            {
                // The half-step offset places each shard between rune directions. Vault gets 4
                // shards and the others get 3.
                float angle = (index + 0.5f) * Mathf.PI * 2f / shards;
                var shard = Create(specialistPurificationRoot, PrimitiveType.Cube, "Purification Shard", new Vector3(Mathf.Cos(angle) * 0.82f, 0.48f + index * 0.12f, Mathf.Sin(angle) * 0.82f), archetype == EnemyArchetype.TrialChampion ? new Vector3(0.08f, 0.9f, 0.1f) : new Vector3(0.11f, 0.58f, 0.11f), accent, Quaternion.Euler(archetype == EnemyArchetype.TrialChampion ? 38f : 20f, -angle * Mathf.Rad2Deg, index * 14f), 2.35f);
                shard.AddComponent<RiftTempleMotion>().Configure(0.12f, 0.7f + index * 0.08f, 28f + index * 4f);
            }
            // Totals the pieces built; for example, 8 runes plus 4 shards gives 12 for a Vault
            // Custodian.
            SpecialistPurificationVisualParts = ray + shards;
        }

        public void EndSpecialistPurification()
        {
            // The timer and part count are zeroed even when no effect is active, so callers can
            // end the effect without checking first.
            specialistPurificationRemaining = 0f;
            if (specialistPurificationRoot != null) Destroy(specialistPurificationRoot.gameObject);
            specialistPurificationRoot = null; SpecialistPurificationVisualParts = 0;
        }

        private void AnimateSpecialistPurification()
        {
            if (specialistPurificationRoot == null || specialistPurificationRemaining <= 0f) return;
            specialistPurificationRemaining = Mathf.Max(0f, specialistPurificationRemaining - Time.unscaledDeltaTime);
            // The phase runs from 0 to 1 over 1.45 seconds, and the pulse peaks in the middle, so
            // rotation speeds up from 22 to 58 degrees per second and back.
            float phase = 1f - specialistPurificationRemaining / SpecialistPurificationDuration;
            float pulse = Mathf.Sin(phase * Mathf.PI);
            specialistPurificationRoot.Rotate(Vector3.up, (22f + pulse * 36f) * Time.unscaledDeltaTime, Space.Self);
            // The ring grows from 72 to 100 percent of its size during the first quarter of the
            // effect, about 0.36 seconds, then breathes up to 8 percent larger with the pulse.
            specialistPurificationRoot.localScale = Vector3.one * Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(phase * 4f)) * (1f + pulse * 0.08f);
            // Unlike the hero stage, a finished purification destroys its own objects.
            if (specialistPurificationRemaining <= 0f) EndSpecialistPurification();
        }


        /// <summary>
        /// Chooses scenery by room type; any type not listed gets the clash standards.
        /// </summary>
        private void BuildPrototype(ExpeditionRoomDefinition room)
        {
            switch (room.Type)
            {
                case ExpeditionRoomType.Recovery: BuildMoonwell(room.Color); break;
                case ExpeditionRoomType.Elite: BuildTrial(room.Color); break;
                case ExpeditionRoomType.Treasure: BuildVault(room.Color); break;
                // Boss rooms split on the archetype chosen in EnterRoom.
                case ExpeditionRoomType.Boss: if (bossArchetype == EnemyArchetype.RiftWarden) BuildPrismSanctum(); else BuildThrone(room.Color); break;
                default: BuildClash(room.Color); break;
            }
        }

        private void BuildClash(Color accent)
        {
            // Four standards at 45, 135, 225 and 315 degrees on a radius of 7.7, each turned to
            // face the centre.
            for (int index = 0; index < 4; index++)
            {
                float angle = 45f + index * 90f; var direction = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), 0f, Mathf.Sin(angle * Mathf.Deg2Rad));
                var standard = new GameObject("Rift Clash Standard").transform; standard.SetParent(detailRoot, false); standard.localPosition = direction * 7.7f; standard.localRotation = Quaternion.LookRotation(-direction);
                Create(standard, PrimitiveType.Cube, "Battle Standard", Vector3.up * 1.2f, new Vector3(0.12f, 2.4f, 0.12f), new Color(0.12f, 0.15f, 0.28f));
                Create(standard, PrimitiveType.Cube, "Standard Rune", new Vector3(0f, 1.65f, 0f), new Vector3(0.72f, 0.7f, 0.06f), accent, glow: 1.2f);
            }
        }
        private void BuildMoonwell(Color accent)
        {
            var shrine = new GameObject("Moonwell Shrine").transform; shrine.SetParent(detailRoot, false); shrine.localPosition = new Vector3(0f, 0f, 6.5f);
            Create(shrine, PrimitiveType.Cylinder, "Moonwell Basin", new Vector3(0f, 0.22f, 0f), new Vector3(3.2f, 0.28f, 3.2f), new Color(0.08f, 0.18f, 0.24f));
            Create(shrine, PrimitiveType.Cylinder, "Moonwell Water", new Vector3(0f, 0.4f, 0f), new Vector3(2.45f, 0.035f, 2.45f), accent, glow: 1.8f);
            for (int index = 0; index < 7; index++)
            {
                // Seven arches fanned from -115 to 115 degrees, about 38 degrees apart, raised and
                // tilted so the row curves over the basin.
                float angle = Mathf.Lerp(-115f, 115f, index / 6f) * Mathf.Deg2Rad;
                Create(shrine, PrimitiveType.Cube, "Moon Arch", new Vector3(Mathf.Cos(angle) * 2.1f, 1.5f + Mathf.Sin(angle) * 0.45f, Mathf.Sin(angle) * 0.45f), new Vector3(0.22f, 0.8f, 0.22f), Color.Lerp(accent, Color.white, 0.25f), Quaternion.Euler(0f, 0f, -angle * Mathf.Rad2Deg), 1.25f);
            }
        }
        private void BuildTrial(Color accent)
        {
            for (int index = 0; index < 8; index++)
            {
                // Eight obelisks every 45 degrees at radius 7.9, with their blades tilted
                // alternately forward and back.
                float angle = index * Mathf.PI * 2f / 8f; var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var obelisk = new GameObject("Trial Obelisk").transform; obelisk.SetParent(detailRoot, false); obelisk.localPosition = direction * 7.9f; obelisk.localRotation = Quaternion.LookRotation(-direction);
                Create(obelisk, PrimitiveType.Cube, "Trial Blade", new Vector3(0f, 1.35f, 0f), new Vector3(0.34f, 2.7f, 0.55f), new Color(0.18f, 0.08f, 0.12f), Quaternion.Euler(index % 2 == 0 ? -8f : 8f, 0f, 0f));
                Create(obelisk, PrimitiveType.Cube, "Trial Sigil", new Vector3(0f, 1.55f, -0.31f), new Vector3(0.48f, 0.7f, 0.06f), accent, glow: 1.65f);
            }
        }
        private void BuildVault(Color accent)
        {
            // The same four diagonal spots as the clash standards but closer in, at radius 6.9,
            // each with three floating shards.
            for (int index = 0; index < 4; index++)
            {
                float angle = 45f + index * 90f; var direction = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), 0f, Mathf.Sin(angle * Mathf.Deg2Rad));
                var reliquary = new GameObject("Shard Reliquary").transform; reliquary.SetParent(detailRoot, false); reliquary.localPosition = direction * 6.9f; reliquary.localRotation = Quaternion.LookRotation(-direction);
                Create(reliquary, PrimitiveType.Cube, "Vault Plinth", new Vector3(0f, 0.28f, 0f), new Vector3(1.7f, 0.55f, 1.25f), new Color(0.18f, 0.13f, 0.08f));
                Create(reliquary, PrimitiveType.Cube, "Vault Lid", new Vector3(0f, 0.72f, 0f), new Vector3(1.5f, 0.32f, 1.05f), Color.Lerp(accent, new Color(0.45f, 0.22f, 0.06f), 0.35f));
                for (int shard = -1; shard <= 1; shard++)
                {
                    var rift = Create(reliquary, PrimitiveType.Cube, "Treasure Rift Shard", new Vector3(shard * 0.38f, 1.25f + Mathf.Abs(shard) * 0.15f, 0f), new Vector3(0.16f, 0.62f, 0.16f), accent, Quaternion.Euler(0f, shard * 24f, shard * 12f), 2f);
                    rift.AddComponent<RiftTempleMotion>().Configure(0.1f, 0.8f + index * 0.1f, 18f);
                }
            }
        }
        private void BuildThrone(Color accent)
        {
            var throne = new GameObject("Swarm Throne Set").transform; throne.SetParent(detailRoot, false); throne.localPosition = new Vector3(0f, 0f, 8.15f);
            Create(throne, PrimitiveType.Cube, "Environment Contact Shadow Throne", new Vector3(0f, 0.024f, 1.1f), new Vector3(6.4f, 0.008f, 4.2f), new Color(0.018f, 0.012f, 0.035f));
            // Each step is 0.22 higher, 0.48 further back and 0.75 narrower than the last, so
            // widths run 5.4, 4.65, 3.9 and 3.15.
            for (int index = 0; index < 4; index++) Create(throne, PrimitiveType.Cube, "Throne Step", new Vector3(0f, 0.18f + index * 0.22f, index * 0.48f), new Vector3(5.4f - index * 0.75f, 0.35f, 1.5f), new Color(0.15f, 0.035f, 0.09f));
            Create(throne, PrimitiveType.Cube, "Swarm Throne", new Vector3(0f, 2f, 1.65f), new Vector3(2.2f, 3.6f, 1.25f), new Color(0.2f, 0.025f, 0.08f));
            // Five spikes, tallest in the middle, each tilted 11 degrees per step away from the
            // centre.
            for (int spike = -2; spike <= 2; spike++) Create(throne, PrimitiveType.Cube, "Throne Crown Spike", new Vector3(spike * 0.48f, 4.05f - Mathf.Abs(spike) * 0.22f, 1.65f), new Vector3(0.2f, 1.25f, 0.2f), accent, Quaternion.Euler(0f, 0f, spike * -11f), 1.8f);
        }

        /// <summary>
        /// Builds the Warden arena and the hidden arrival objects used by PlayBossArrival and
        /// AnimateRiftWardenArrival. The source and beam lists are refilled here, so references
        /// from an earlier sanctum never mix with the new ones.
        /// </summary>
        private void BuildPrismSanctum()
        {
            PrismSanctumArchitecture.Build(detailRoot);
            // sanctumEnergySources and sanctumEnergySourceScales are parallel lists. Each index
            // holds a prism and its resting scale, which the arrival animation multiplies and
            // later restores.
            sanctumEnergySources.Clear(); sanctumEnergySourceScales.Clear(); sanctumArrivalBeams.Clear(); sanctumArrivalRemaining = 0f;
            developmentLegacyArrivalBeams = Array.Exists(Environment.GetCommandLineArgs(), argument => argument == "-ascentArrivalBeamBaseline");
            var crystal = new Color(0.16f, 0.82f, 1f); var voidColor = new Color(0.6f, 0.25f, 1f); var obsidian = new Color(0.035f, 0.075f, 0.16f);
            var sanctum = new GameObject("Prism Sanctum Altar").transform; sanctum.SetParent(detailRoot, false); sanctum.localPosition = new Vector3(0f, 0f, 8.15f);
            Create(sanctum, PrimitiveType.Cube, "Environment Contact Shadow Altar", new Vector3(0f, 0.024f, 1.15f), new Vector3(6.6f, 0.008f, 4.35f), new Color(0.012f, 0.024f, 0.052f));
            for (int index = 0; index < 4; index++) Create(sanctum, PrimitiveType.Cube, "Sanctum Step", new Vector3(0f, 0.16f + index * 0.2f, index * 0.5f), new Vector3(5.6f - index * 0.72f, 0.3f, 1.55f), Color.Lerp(obsidian, voidColor, index * 0.08f));
            Create(sanctum, PrimitiveType.Cube, "Warden Prism Dais", new Vector3(0f, 2.05f, 1.72f), new Vector3(1.8f, 3.7f, 0.9f), obsidian);
            // The five crown prisms become energy sources 0 to 4.
            for (int spike = -2; spike <= 2; spike++)
            {
                var energy = Create(sanctum, PrimitiveType.Cube, "Ascendant Crown Prism", new Vector3(spike * 0.52f, 4.12f - Mathf.Abs(spike) * 0.18f, 1.72f), new Vector3(0.18f, 1.5f - Mathf.Abs(spike) * 0.12f, 0.18f), spike % 2 == 0 ? crystal : voidColor, Quaternion.Euler(18f, spike * 12f, spike * -10f), SanctumArrivalDuration);
                energy.AddComponent<RiftTempleMotion>().Configure(0.06f, 0.72f + Mathf.Abs(spike) * 0.08f, 14f + Mathf.Abs(spike) * 3f);
                sanctumEnergySources.Add(energy.transform); sanctumEnergySourceScales.Add(energy.transform.localScale);
            }
            // Six obelisks, three per side. ring = index % 3 places them at x ±6.8, ±6.45 and ±6.1
            // with z 4.7, 5.98 and 7.26, and their floating prisms become energy sources 5 to 10.
            for (int index = 0; index < 6; index++)
            {
                float side = index < 3 ? -1f : 1f; int ring = index % 3; var position = new Vector3(side * (6.8f - ring * 0.35f), 0f, 4.7f + ring * 1.28f);
                var obelisk = new GameObject("Sanctum Floating Obelisk").transform; obelisk.SetParent(detailRoot, false); obelisk.localPosition = position; obelisk.localRotation = Quaternion.Euler(0f, side < 0f ? -18f : 18f, 0f);
                Create(obelisk, PrimitiveType.Cube, "Obelisk Base", new Vector3(0f, 0.28f, 0f), new Vector3(1.15f, 0.5f, 1.15f), obsidian);
                Create(obelisk, PrimitiveType.Cube, "Obelisk Spine", new Vector3(0f, 1.65f, 0f), new Vector3(0.42f, 2.65f, 0.42f), Color.Lerp(obsidian, voidColor, 0.18f), Quaternion.Euler(0f, 0f, side * 5f));
                var prism = Create(obelisk, PrimitiveType.Cube, "Obelisk Floating Prism", new Vector3(0f, 3.45f, 0f), new Vector3(0.3f, 1.05f, 0.3f), index % 2 == 0 ? crystal : voidColor, Quaternion.Euler(28f, index * 31f, 42f), 2f);
                prism.AddComponent<RiftTempleMotion>().Configure(0.1f, 0.65f + index * 0.05f, 20f + index * 2f);
                sanctumEnergySources.Add(prism.transform); sanctumEnergySourceScales.Add(prism.transform.localScale);
            }
            var floorSeal = new GameObject("Prism Sanctum Floor Seal").transform; floorSeal.SetParent(detailRoot, false);
            for (int index = 0; index < 8; index++)
            {
                float angle = index * Mathf.PI * 0.25f;
                Create(floorSeal, PrimitiveType.Cube, "Sanctum Floor Rune", new Vector3(Mathf.Cos(angle) * 5.35f, 0.035f, Mathf.Sin(angle) * 5.35f), new Vector3(0.7f, 0.035f, 0.12f), index % 2 == 0 ? crystal : voidColor, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f), 1.65f);
            }
            sanctumArrivalRoot = new GameObject("Rift Warden Arrival Sequence").transform; sanctumArrivalRoot.SetParent(detailRoot, false);
            float beamGlow = developmentLegacyArrivalBeams ? 2.8f : 1.8f;
            // The six beams start as tiny inactive cubes; SetBeam places and sizes them on each
            // frame of the arrival.
            for (int index = 0; index < 6; index++)
            {
                var beam = Create(sanctumArrivalRoot, PrimitiveType.Cube, "Converging Prism Beam", Vector3.zero, Vector3.one * 0.01f, index % 2 == 0 ? crystal : voidColor, glow: beamGlow); beam.SetActive(false); sanctumArrivalBeams.Add(beam.transform);
            }
            // The seal is a child of the arrival root, so hiding the root hides the seal too.
            sanctumArrivalSeal = new GameObject("Warden Descent Seal").transform; sanctumArrivalSeal.SetParent(sanctumArrivalRoot, false);
            for (int index = 0; index < 8; index++)
            {
                float angle = index * Mathf.PI * 0.25f;
                Create(sanctumArrivalSeal, PrimitiveType.Cube, "Descent Seal Ray", new Vector3(Mathf.Cos(angle) * 1.45f, 0f, Mathf.Sin(angle) * 1.45f), new Vector3(0.68f, 0.035f, 0.1f), index % 2 == 0 ? crystal : voidColor, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f), 2.4f);
            }
            // The whole arrival group stays hidden until PlayBossArrival activates it.
            sanctumArrivalRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Drives the arrival by phase, from 0 to 1 over 2.2 seconds. The sources swell over the
        /// first 30 percent, the beams show between 22 and 78 percent, and the seal grows from 48
        /// percent on.
        /// </summary>
        private void AnimateRiftWardenArrival()
        {
            if (sanctumArrivalRemaining <= 0f || sanctumArrivalRoot == null) return;
            sanctumArrivalRemaining = Mathf.Max(0f, sanctumArrivalRemaining - Time.unscaledDeltaTime);
            float phase = 1f - sanctumArrivalRemaining / SanctumArrivalDuration;
            float convergence = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.3f, phase));
            // At full convergence the source scale multiplier wobbles between 1.08 and 1.28.
            float energy = 1f + convergence * (0.18f + Mathf.Sin(Time.unscaledTime * 13f) * 0.1f);
            for (int index = 0; index < sanctumEnergySources.Count; index++) if (sanctumEnergySources[index] != null) sanctumEnergySources[index].localScale = sanctumEnergySourceScales[index] * energy;
            bool beamsActive = phase >= 0.22f && phase <= 0.78f;
            // Beam width follows a half sine across the visible window, thinnest at its edges and
            // widest at phase 0.5.
            float beamPulse = beamsActive ? Mathf.Sin(Mathf.InverseLerp(0.22f, 0.78f, phase) * Mathf.PI) : 0f;
            for (int index = 0; index < sanctumArrivalBeams.Count; index++)
            {
                var beam = sanctumArrivalBeams[index]; if (beam == null) continue; beam.gameObject.SetActive(beamsActive); if (!beamsActive) continue;
                // The offset of 5 maps the six beams onto sources 5 to 10, which are the six
                // obelisk prisms, skipping the crown.
                var source = sanctumEnergySources[(index + 5) % sanctumEnergySources.Count].position;
                if (developmentLegacyArrivalBeams) SetBeam(beam, source, sanctumArrivalTarget, 0.035f + beamPulse * 0.075f);
                else
                {
                    // The default beam ends on the floor at height 0.32, 3.2 units out from the
                    // target toward its source. A source straight above the target gives a zero
                    // direction, and the beam then ends directly under the target.
                    var outward = source - sanctumArrivalTarget; outward.y = 0f; outward.Normalize();
                    var end = new Vector3(sanctumArrivalTarget.x + outward.x * 3.2f, 0.32f, sanctumArrivalTarget.z + outward.z * 3.2f);
                    SetBeam(beam, source, end, 0.025f + beamPulse * 0.04f);
                }
            }
            if (sanctumArrivalSeal != null)
            {
                bool active = phase >= 0.48f; sanctumArrivalSeal.gameObject.SetActive(active);
                if (active)
                {
                    sanctumArrivalSeal.position = new Vector3(sanctumArrivalTarget.x, 0.07f, sanctumArrivalTarget.z);
                    // The seal scales from 0.12 to 1.35 along an eased curve between phase 0.48
                    // and 0.88, then holds that size while spinning at 76 degrees per second.
                    sanctumArrivalSeal.localScale = Vector3.one * Mathf.Lerp(0.12f, 1.35f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.48f, 0.88f, phase)));
                    sanctumArrivalSeal.Rotate(Vector3.up, 76f * Time.unscaledDeltaTime, Space.Self);
                }
            }
            // On the final frame every source returns to its stored resting scale and the group is
            // hidden, leaving the arena as built.
            if (sanctumArrivalRemaining <= 0f)
            {
                for (int index = 0; index < sanctumEnergySources.Count; index++) if (sanctumEnergySources[index] != null) sanctumEnergySources[index].localScale = sanctumEnergySourceScales[index];
                sanctumArrivalRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Stretches a unit cube between two points by centring it on their midpoint, turning its
        /// up axis along the segment and setting its height to the distance, so a 4-unit span gives
        /// a Y scale of 4.
        /// </summary>
        private static void SetBeam(Transform beam, Vector3 start, Vector3 end, float width)
        {
            var delta = end - start;
            beam.position = (start + end) * 0.5f;
            beam.rotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
            beam.localScale = new Vector3(width, delta.magnitude, width);
        }

        /// <summary>
        /// Makes one decorative primitive under the parent at the given local placement. Its
        /// collider is removed so the piece takes no part in physics, and a positive glow selects
        /// the glow material while zero selects a plain tint.
        /// </summary>
        private static GameObject Create(Transform parent, PrimitiveType type, string objectName, Vector3 position, Vector3 scale, Color color, Quaternion rotation = default, float glow = 0f)
        {
            var visual = GameObject.CreatePrimitive(type); visual.name = objectName; visual.transform.SetParent(parent, false);
            // An omitted rotation arrives as default(Quaternion), which is all zeros rather than a
            // valid rotation, so it is replaced with identity.
            visual.transform.localPosition = position; visual.transform.localRotation = rotation.Equals(default(Quaternion)) ? Quaternion.identity : rotation; visual.transform.localScale = scale;
            // Only cubes can take the bevelled mesh; cylinders keep their own mesh whatever their
            // name.
            if (type == PrimitiveType.Cube && ShouldBevel(objectName) && visual.TryGetComponent<MeshFilter>(out var filter)) filter.sharedMesh = EnvironmentGeometryMeshes.BeveledBox;
            var collider = visual.GetComponent<Collider>(); if (collider != null) Destroy(collider);
            if (glow > 0f) RuntimeMaterials.ApplyGlow(visual.GetComponent<Renderer>(), color, glow); else RuntimeMaterials.ApplyTint(visual.GetComponent<Renderer>(), color); CameraOccluder.TryAttach(visual.GetComponent<Renderer>(), false); return visual;
        }

        /// <summary>
        /// Matches a substring anywhere in the name, so for example "Ascendant Crown Prism",
        /// "Obelisk Floating Prism" and "Sanctum Step" are bevelled while "Portal Rune" is not.
        /// </summary>
        private static bool ShouldBevel(string objectName) => objectName.Contains("Pillar") || objectName.Contains("Lintel") || objectName.Contains("Crown") || objectName.Contains("Relief") || objectName.Contains("Pier") || objectName.Contains("Step") || objectName.Contains("Dais") || objectName.Contains("Plinth") || objectName.Contains("Obelisk") || objectName.Contains("Throne") || objectName.Contains("Altar");

        /// <summary>
        /// Dropping the reference as well as destroying the object stops Update from animating the
        /// portal on later frames.
        /// </summary>
        private void ClearPortal() { if (portalRoot != null) Destroy(portalRoot.gameObject); portalRoot = null; }
        /// <summary>
        /// Tears down the room dressing and every effect root when this component is destroyed.
        /// </summary>
        private void OnDestroy() { if (detailRoot != null) Destroy(detailRoot.gameObject); EndSpecialistPurification(); EndHeroIntroStage(); ClearPortal(); }
        /// <summary>
        /// Archetype of the current boss arena; EnterRoom resets it to SwarmHeart for every
        /// non-boss room.
        /// </summary>
        private EnemyArchetype bossArchetype = EnemyArchetype.SwarmHeart;
        private readonly List<Transform> sanctumEnergySources = new(); private readonly List<Vector3> sanctumEnergySourceScales = new();
        private readonly List<Transform> sanctumArrivalBeams = new();
    }
}
