/*
 * Drives the temple's look from game state by tinting per-instance materials, ambient settings and
 * lights, and by animating a few authored transforms. Initialize scans the child renderers and
 * lights once. It sorts the reactive materials into primary, secondary and core-floor lists,
 * remembers the floor materials with their authored colors, counts tagged parts for the readiness
 * properties, and then builds the combat light rig and the hidden fracture strips. SetWave,
 * SetBossPhase and SetResult mostly write target values; a non-immediate call leaves Update to
 * ease the current values toward them each frame. Update then pushes the eased values through
 * ApplyState and steers the tracked key and rim lights. Update does nothing until Initialize has
 * set the initialized flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    // A persistent set of authored prefab roots in the temple. The controller owns
    // the subtrees' exact per-instance material identities; macro choreography reads
    // only those same materials and authored transforms and never reaches into simulation.
    public sealed class RiftTempleStateController : MonoBehaviour
    {
        /// <summary>
        /// Floor blend weight during a boss phase outside victory: ApplyState sets the color to
        /// Lerp(authored, currentFloor, 0.18), so 82% of the authored color stays.
        /// </summary>
        public const float BossFloorPhaseTintWeight = 0.18f;
        /// <summary>
        /// During a boss phase outside victory, ambient is Lerp(fixed blue-grey (0.24, 0.27, 0.38),
        /// currentAmbient, 0.25), so the boss palette only nudges ambient light.
        /// </summary>
        public const float BossAmbientPhaseTintWeight = 0.25f;

        /// <summary>
        /// Property IDs are resolved once. ApplyMaterials tries _BaseColor first and falls back to
        /// _Color.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// The surface class and variation properties are only read in Initialize, to count the
        /// stone, metal and rune parts.
        /// </summary>
        private static readonly int SurfaceClassId = Shader.PropertyToID("_SurfaceClass");
        private static readonly int SurfaceVariationId = Shader.PropertyToID("_SurfaceVariation");
        /// <summary>
        /// These hold the instances returned by renderer.material, which Unity creates per
        /// renderer. Retinting them leaves shared material assets untouched.
        /// </summary>
        private readonly List<Material> primaryMaterials = new List<Material>();
        private readonly List<Material> secondaryMaterials = new List<Material>();
        private readonly List<Material> coreFloorMaterials = new List<Material>();
        /// <summary>
        /// Each floor entry keeps its authored color, so every tint is blended from that color
        /// rather than from the previous frame's tint.
        /// </summary>
        private readonly List<FloorMaterialState> floorMaterials = new List<FloorMaterialState>();
        /// <summary>
        /// Holds every child Light found at scan time, with its authored intensity. ApplyState
        /// scales from that intensity each frame.
        /// </summary>
        private readonly List<LightState> lights = new List<LightState>();
        private readonly List<BossFractureState> bossFractures = new List<BossFractureState>();
        private Transform core;
        private Transform gateRune;
        /// <summary>
        /// Authored scales captured at scan. ApplyState multiplies these each frame instead of the
        /// live scale, so pulses never compound.
        /// </summary>
        private Vector3 coreScale;
        private Vector3 gateScale;
        /// <summary>
        /// Each current/target pair works the same way: the public setters write the target, and
        /// Update eases the current value toward it.
        /// </summary>
        private Color currentPrimary;
        private Color currentSecondary;
        private Color targetPrimary;
        private Color targetSecondary;
        private Color currentFloor;
        private Color targetFloor;
        private Color currentAmbient;
        private Color targetAmbient;
        /// <summary>
        /// Rift Light and Hero Readability Fill are found by name only through
        /// CacheDirectionalLights, which SetBossPhase calls, so both stay null before the first
        /// boss phase.
        /// </summary>
        private Light riftLight;
        private Light heroFill;
        /// <summary>
        /// These three lights are created by CreateCombatLightingRig. The fill light exists only
        /// off mobile.
        /// </summary>
        private Light partyKeyLight;
        private Light actorReadabilityFill;
        private Light targetRimLight;
        private AscentGame game;
        private float targetIntensity = 1f;
        private float currentIntensity = 1f;
        private float currentAmbientIntensity = 1f;
        private float targetAmbientIntensity = 1f;
        /// <summary>
        /// Only SetBossPhase and SetResult change these targets. Until one of them runs, ApplyState
        /// eases the rift and hero lights toward these defaults.
        /// </summary>
        private Color targetRiftLightColor = new Color(0.78f, 0.84f, 1f);
        private Color targetFillColor = new Color(1f, 0.74f, 0.58f);
        private float targetRiftLightIntensity = 1.65f;
        private float targetFillIntensity = 0.72f;
        /// <summary>
        /// Smoothed toward a crowd-dependent target in UpdateCombatLighting. It scales the key and
        /// rim light intensities.
        /// </summary>
        private float combatExposureScale = 1f;
        private EnemyArchetype bossArchetype = EnemyArchetype.SwarmHeart;
        /// <summary>
        /// Extra emission and scale boost: 1 after a non-immediate wave, 1.25 after a boss phase,
        /// 1.4 after a victory. It decays at 0.85 per second, so a pulse of 1 fades out in about
        /// 1.18 s.
        /// </summary>
        private float wavePulse;
        /// <summary>
        /// Set to 1.65 by PlayBossArrival and counts down at 1 per second. Update turns it into a
        /// sine envelope.
        /// </summary>
        private float bossArrival;
        private const float BossFractureDuration = 1.75f;
        private float bossFractureRemaining;
        private Transform bossFractureRoot;
        /// <summary>
        /// 0 means no boss. SetBossPhase clamps any request into 1..3.
        /// </summary>
        private int bossPhase;
        private bool initialized;
        private bool victoryState;

        public int BossEnvironmentPhase => bossPhase;
        /// <summary>
        /// True only after a boss phase has been set, because the rift and hero lights are looked
        /// up at that point.
        /// </summary>
        public bool BossEnvironmentPresentationReady => initialized && floorMaterials.Count > 0 && riftLight != null &&
                                                         heroFill != null && bossPhase >= 1;
        /// <summary>
        /// Settled when both color pairs differ by less than 0.04 in summed RGB. For example,
        /// current (0.50, 0.20, 0.90) against target (0.52, 0.21, 0.90) gives 0.03.
        /// </summary>
        public bool BossEnvironmentPresentationSettled => BossEnvironmentPresentationReady &&
                                                          ColorDistance(currentPrimary, targetPrimary) < 0.04f &&
                                                          ColorDistance(currentAmbient, targetAmbient) < 0.04f;
        /// <summary>
        /// The required count matches the number of strips CreateBossFractures builds: 10 on
        /// mobile, 14 otherwise.
        /// </summary>
        public bool BossFracturePresentationReady => bossFractureRoot != null && bossFractures.Count >= (Application.isMobilePlatform ? 10 : 14);
        /// <summary>
        /// Active and Idle also check the root's active flag, so a timer that disagrees with the
        /// object state reports neither.
        /// </summary>
        public bool BossFracturePresentationActive => BossFracturePresentationReady && bossFractureRemaining > 0f && bossFractureRoot.gameObject.activeSelf;
        public bool BossFracturePresentationIdle => BossFracturePresentationReady && bossFractureRemaining <= 0f && !bossFractureRoot.gameObject.activeSelf;
        public bool VictoryPurificationActive => victoryState;
        public EnemyArchetype BossEnvironmentArchetype => bossArchetype;
        public bool RiftWardenEnvironmentReady => bossArchetype == EnemyArchetype.RiftWarden && BossEnvironmentPresentationReady;
        /// <summary>
        /// These part counters are recomputed by each Initialize call and feed the contract
        /// properties below.
        /// </summary>
        public int EnvironmentFloorReliefParts { get; private set; }
        public int EnvironmentDistantMonumentParts { get; private set; }
        public int EnvironmentStoneSurfaceParts { get; private set; }
        public int EnvironmentMetalSurfaceParts { get; private set; }
        public int EnvironmentRuneSurfaceParts { get; private set; }
        public bool EnvironmentSurfaceContractReady => initialized
                                                       && EnvironmentStoneSurfaceParts >= (Application.isMobilePlatform ? 50 : 80)
                                                       && EnvironmentMetalSurfaceParts >= 10
                                                       && EnvironmentRuneSurfaceParts >= (Application.isMobilePlatform ? 16 : 24);
        public int EnvironmentBeveledParts { get; private set; }
        public int EnvironmentContactShadowParts { get; private set; }
        public bool EnvironmentGeometryDetailReady => initialized
                                                      && EnvironmentBeveledParts >= (Application.isMobilePlatform ? 45 : 70)
                                                      && EnvironmentContactShadowParts >= (Application.isMobilePlatform ? 9 : 13);
        /// <summary>
        /// Objects whose name lacks "Prototype" pass once initialized. Prototype temples also need
        /// enough relief and monument parts, and fog enabled.
        /// </summary>
        public bool EnvironmentDepthContractReady => initialized
                                                     && (!name.Contains("Prototype")
                                                         || (EnvironmentFloorReliefParts >= (Application.isMobilePlatform ? 20 : 36)
                                                             && EnvironmentDistantMonumentParts >= (Application.isMobilePlatform ? 12 : 20)
                                                             && RenderSettings.fog));
        /// <summary>
        /// Requires both tracked lights to be unshadowed. On mobile, the rim light must also be
        /// off, which UpdateCombatLighting guarantees.
        /// </summary>
        public bool CombatLightingContractReady => initialized && partyKeyLight != null && targetRimLight != null &&
                                                   partyKeyLight.shadows == LightShadows.None &&
                                                   targetRimLight.shadows == LightShadows.None &&
                                                   (!Application.isMobilePlatform || !targetRimLight.enabled);
        /// <summary>
        /// These counters rise once per frame that completes each tracking stage.
        /// </summary>
        public int CombatLightingTrackingUpdates { get; private set; }
        public int TargetRimTrackingUpdates { get; private set; }
        public float PartyKeyLightIntensity => partyKeyLight != null ? partyKeyLight.intensity : 0f;
        public bool TargetRimLightActive => targetRimLight != null && targetRimLight.enabled;
        /// <summary>
        /// The lowest exposure scale reached so far. Neither Initialize nor ResetState resets it.
        /// </summary>
        public float MinimumCombatExposureScale { get; private set; } = 1f;
        public int CombatExposureAttenuationApplications { get; private set; }

        /// <summary>
        /// Rebuilds the scan: the lists and counters are cleared first so their results reflect
        /// only this pass.
        /// </summary>
        public void Initialize()
        {
            coreFloorMaterials.Clear();
            primaryMaterials.Clear();
            secondaryMaterials.Clear();
            floorMaterials.Clear();
            lights.Clear();
            EnvironmentFloorReliefParts = 0;
            EnvironmentDistantMonumentParts = 0;
            EnvironmentStoneSurfaceParts = 0;
            EnvironmentMetalSurfaceParts = 0;
            EnvironmentRuneSurfaceParts = 0;
            EnvironmentBeveledParts = 0;
            EnvironmentContactShadowParts = 0;
            // Alternates renderers named Inlay, Crystal or Spire between the primary and secondary
            // lists, starting with primary.
            bool primary = false;
            // Passing true includes inactive children, so hidden parts are still counted and
            // tinted.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                string objectName = renderer.gameObject.name;
                if (objectName.Contains("Temple Floor Relief"))
                {
                    EnvironmentFloorReliefParts++;
                }
                if (objectName.Contains("Distant Arch"))
                {
                    EnvironmentDistantMonumentParts++;
                }
                if (objectName.Contains("Environment Contact Shadow"))
                {
                    EnvironmentContactShadowParts++;
                }
                // Beveled parts are recognized by an ordinal prefix match on the shared mesh name.
                if (renderer.TryGetComponent(out MeshFilter planningFilter) && planningFilter.sharedMesh != null
                                                                            && planningFilter.sharedMesh.name.StartsWith("Ascent Beveled Box", StringComparison.Ordinal))
                {
                    EnvironmentBeveledParts++;
                }
                // This instantiates the renderer's own material. The same instance is the one
                // stored in the lists below.
                Material material = renderer.material;
                // A material only counts toward a surface class when its variation is above 0.001.
                // The class is rounded, so 1.02 counts as stone, and values other than 1, 2 or 3
                // are ignored.
                if (material.HasProperty(SurfaceClassId) && material.HasProperty(SurfaceVariationId) &&
                    material.GetFloat(SurfaceVariationId) > 0.001f)
                {
                    int surfaceClass = Mathf.RoundToInt(material.GetFloat(SurfaceClassId));
                    if (surfaceClass == 1) EnvironmentStoneSurfaceParts++;
                    else if (surfaceClass == 2) EnvironmentMetalSurfaceParts++;
                    else if (surfaceClass == 3) EnvironmentRuneSurfaceParts++;
                }
                if (objectName == "Temple Combat Floor" || objectName == "Inner Temple Deck")
                {
                    // 0 marks a floor with no usable color property. Such floors are not tracked.
                    int colorProperty = material.HasProperty(BaseColorId) ? BaseColorId
                        : material.HasProperty(ColorId) ? ColorId : 0;
                    if (colorProperty != 0)
                    {
                        floorMaterials.Add(new FloorMaterialState(material, colorProperty, material.GetColor(colorProperty)));
                    }
                }
                // Non-reactive renderers stop here. They can still have been counted or registered
                // as floors above.
                if (!IsReactive(objectName))
                {
                    continue;
                }

                // Turns on the emission keyword so the emission color that ApplyMaterials writes
                // takes effect.
                material.EnableKeyword("_EMISSION");
                // The exact-name test must come first: "Rift Core" also contains "Core" and would
                // otherwise land in the primary list.
                if (objectName == "Rift Core" || objectName == "Rift Core Plate")
                {
                    coreFloorMaterials.Add(material);
                }
                else if (objectName.Contains("Core") || (!primary && (objectName.Contains("Inlay") || objectName.Contains("Crystal") ||
                                                                      objectName.Contains("Spire"))))
                {
                    primaryMaterials.Add(material);
                }
                else
                {
                    secondaryMaterials.Add(material);
                }
                // The toggle flips for every Inlay, Crystal or Spire name, even one routed to
                // primary by "Core".
                if (objectName.Contains("Inlay") || objectName.Contains("Crystal") || objectName.Contains("Spire"))
                {
                    primary = !primary;
                }
                // If several renderers share this name, the last one scanned wins.
                if (objectName == "Rift Core")
                {
                    core = renderer.transform;
                    coreScale = core.localScale;
                }
                if (objectName == "Gate Rune")
                {
                    gateRune = renderer.transform;
                    gateScale = gateRune.localScale;
                }
            }
            // This runs before CreateCombatLightingRig, so the rig's own lights never enter this
            // list and ApplyState never recolors them. The fracture cubes are likewise created
            // after the renderer scan.
            Light[] sceneLights = GetComponentsInChildren<Light>(true);
            for (int i = 0; i < sceneLights.Length; i++)
            {
                // Lights whose name contains "Gate" follow the secondary color, and all others
                // follow the primary color.
                lights.Add(new LightState(sceneLights[i], sceneLights[i].intensity,
                    sceneLights[i].name.Contains("Gate")));
            }
            CreateCombatLightingRig();
            CreateBossFractures();
            // Starts from the scene's ambient values. The SetWave call below immediately snaps
            // them to the wave-one palette.
            currentAmbient = targetAmbient = RenderSettings.ambientLight;
            currentAmbientIntensity = targetAmbientIntensity = RenderSettings.ambientIntensity;
            // Set before SetWave so that Update starts easing from a fully applied state.
            initialized = true;
            SetWave(1, true);
        }

        private static bool IsReactive(string objectName)
        {
            return objectName.Contains("Core") || objectName.Contains("Inlay") || objectName.Contains("Crystal") ||
                   objectName.Contains("Gate Rune") || objectName.Contains("Spire");
        }

        /// <summary>
        /// Creates the camera fill, the party key light and the target rim light under this object.
        /// The game reference may be null here; UpdateCombatLighting looks it up again.
        /// </summary>
        private void CreateCombatLightingRig()
        {
            game = FindFirstObjectByType<AscentGame>();
            if (!Application.isMobilePlatform)
            {
                GameObject fillObject = new GameObject("Actor Camera Fill");
                actorReadabilityFill = fillObject.AddComponent<Light>();
                // Directional light, so only rotation matters. UpdateCombatLighting copies the
                // camera's rotation each frame.
                actorReadabilityFill.transform.SetParent(transform, false);
                actorReadabilityFill.type = LightType.Directional;
                actorReadabilityFill.color = new Color(0.88f, 0.93f, 1f);
                actorReadabilityFill.intensity = 0.7f;
                actorReadabilityFill.shadows = LightShadows.None;
                // Lights only layers 29 and 30, the same layers the rim light (29) and the key
                // light (30) are limited to.
                actorReadabilityFill.cullingMask = (1 << 29) | (1 << 30);
            }

            GameObject keyObject = new GameObject("Party Tracked Key Light");
            partyKeyLight = keyObject.AddComponent<Light>();
            // The key light's position is irrelevant at creation; UpdateCombatLighting moves it
            // toward the party each frame.
            partyKeyLight.transform.SetParent(transform, true);
            partyKeyLight.type = LightType.Spot;
            partyKeyLight.range = Application.isMobilePlatform ? 9f : 12f;
            partyKeyLight.spotAngle = Application.isMobilePlatform ? 68f : 62f;
            partyKeyLight.innerSpotAngle = Application.isMobilePlatform ? 42f : 38f;
            partyKeyLight.shadows = LightShadows.None;
            partyKeyLight.cullingMask = 1 << 30;

            GameObject rimObject = new GameObject("Target Tracked Rim Light");
            targetRimLight = rimObject.AddComponent<Light>();
            targetRimLight.transform.SetParent(transform, true);
            targetRimLight.type = LightType.Spot;
            targetRimLight.range = 7f;
            targetRimLight.spotAngle = 52f;
            targetRimLight.innerSpotAngle = 28f;
            targetRimLight.shadows = LightShadows.None;
            targetRimLight.cullingMask = 1 << 29;
            // Starts off. The light is enabled per frame only off mobile and only when a nearby
            // live target exists.
            targetRimLight.enabled = false;
        }

        /// <summary>
        /// Waves 2 and 3 have their own palettes, and any other value falls back to the first
        /// palette. bossPhase is left unchanged, so if it is above 0 the floor still uses the boss
        /// weight.
        /// </summary>
        public void SetWave(int wave, bool immediate = false)
        {
            victoryState = false;
            (Color primaryColor, Color secondaryColor, float intensity) = wave switch
            {
                2 => (new Color(0.62f, 0.22f, 1f), new Color(1f, 0.2f, 0.65f), 1.18f),
                3 => (new Color(1f, 0.1f, 0.32f), new Color(1f, 0.52f, 0.12f), 1.42f),
                _ => (new Color(0.22f, 0.78f, 1f), new Color(0.68f, 0.25f, 1f), 1f)
            };
            targetPrimary = primaryColor;
            targetSecondary = secondaryColor;
            targetIntensity = intensity;
            targetFloor = wave switch
            {
                2 => new Color(0.14f, 0.09f, 0.24f),
                3 => new Color(0.18f, 0.055f, 0.11f),
                _ => new Color(0.12f, 0.13f, 0.25f)
            };
            targetAmbient = wave == 3 ? new Color(0.22f, 0.12f, 0.2f) : new Color(0.24f, 0.27f, 0.38f);
            targetAmbientIntensity = wave == 3 ? 0.92f : 1f;
            // A non-immediate change gets a full pulse. An immediate change clears it.
            wavePulse = immediate ? 0f : 1f;
            // Non-immediate calls end here. Update eases each value by deltaTime × 2.2, roughly
            // 3.7% of the gap per frame at 60 fps.
            if (!immediate) return;
            currentPrimary = targetPrimary;
            currentSecondary = targetSecondary;
            currentFloor = targetFloor;
            currentAmbient = targetAmbient;
            currentIntensity = targetIntensity;
            currentAmbientIntensity = targetAmbientIntensity;
            // Immediate calls push the new state at once with no arrival envelope.
            ApplyState(0f);
        }

        /// <summary>
        /// The phase is clamped, so 0 becomes 1 and 5 becomes 3. RiftWarden uses the cool palette
        /// and every other archetype uses the warm one.
        /// </summary>
        public void SetBossPhase(int phase, bool immediate = false, EnemyArchetype archetype = EnemyArchetype.SwarmHeart)
        {
            victoryState = false;
            bossPhase = Mathf.Clamp(phase, 1, 3);
            bossArchetype = archetype;
            // Must run before the readiness checks and ApplyState can see the rift and hero
            // lights.
            CacheDirectionalLights();
            bool riftWarden = bossArchetype == EnemyArchetype.RiftWarden;
            (targetPrimary, targetSecondary, targetFloor, targetAmbient, targetIntensity, targetAmbientIntensity) = riftWarden
                ? bossPhase switch
                {
                    2 => (new Color(0.16f, 0.58f, 1f), new Color(0.18f, 1f, 0.82f),
                        new Color(0.055f, 0.11f, 0.24f), new Color(0.055f, 0.13f, 0.24f), 1.42f, 0.88f),
                    3 => (new Color(0.62f, 0.24f, 1f), new Color(0.22f, 0.9f, 1f),
                        new Color(0.085f, 0.045f, 0.2f), new Color(0.11f, 0.055f, 0.24f), 1.62f, 0.8f),
                    _ => (new Color(0.12f, 0.72f, 1f), new Color(0.48f, 0.92f, 1f),
                        new Color(0.045f, 0.12f, 0.2f), new Color(0.08f, 0.14f, 0.23f), 1.24f, 0.94f)
                }
                : bossPhase switch
                {
                    2 => (new Color(0.72f, 0.16f, 1f), new Color(1f, 0.14f, 0.58f),
                        new Color(0.18f, 0.055f, 0.25f), new Color(0.18f, 0.07f, 0.25f), 1.38f, 0.84f),
                    3 => (new Color(1f, 0.07f, 0.25f), new Color(1f, 0.48f, 0.08f),
                        new Color(0.23f, 0.035f, 0.075f), new Color(0.24f, 0.045f, 0.09f), 1.58f, 0.76f),
                    _ => (new Color(0.82f, 0.08f, 0.3f), new Color(0.72f, 0.17f, 0.62f),
                        new Color(0.16f, 0.055f, 0.13f), new Color(0.19f, 0.1f, 0.22f), 1.2f, 0.92f)
                };
            targetRiftLightColor = riftWarden
                ? (bossPhase == 3 ? new Color(0.48f, 0.42f, 1f) : bossPhase == 2 ? new Color(0.28f, 0.78f, 1f) : new Color(0.42f, 0.86f, 1f))
                : (bossPhase == 3 ? new Color(1f, 0.48f, 0.34f) : bossPhase == 2 ? new Color(0.72f, 0.52f, 1f) : new Color(0.9f, 0.68f, 0.9f));
            targetFillColor = riftWarden
                ? (bossPhase == 3 ? new Color(0.32f, 0.92f, 1f) : new Color(0.36f, 1f, 0.82f))
                : (bossPhase == 3 ? new Color(1f, 0.68f, 0.28f) : bossPhase == 2 ? new Color(1f, 0.48f, 0.78f) : new Color(1f, 0.66f, 0.62f));
            targetRiftLightIntensity = bossPhase switch
            {
                3 => 1.9f,
                2 => 1.76f,
                _ => 1.65f
            };
            // Example: desktop phase 3 gives 0.72 × 1.16 = 0.835.
            targetFillIntensity = (Application.isMobilePlatform ? 0.58f : 0.72f) * (bossPhase switch
            {
                3 => 1.16f,
                2 => 1.08f,
                _ => 1f
            });
            // Fractures play only on a non-immediate change into phase 2 or 3. Immediate calls
            // snap the palette but leave the rift and hero lights to ease in ApplyState.
            wavePulse = immediate ? 0f : 1.25f;
            if (!immediate && bossPhase >= 2) PlayBossFracture();
            if (!immediate) return;
            currentPrimary = targetPrimary;
            currentSecondary = targetSecondary;
            currentFloor = targetFloor;
            currentAmbient = targetAmbient;
            currentIntensity = targetIntensity;
            currentAmbientIntensity = targetAmbientIntensity;
            ApplyState(0f);
        }

        /// <summary>
        /// Searches the whole scene, not just the children, by exact name. If two lights share a
        /// name, the last one found wins. While either light is missing, each call searches again.
        /// </summary>
        private void CacheDirectionalLights()
        {
            if (riftLight != null && heroFill != null) return;
            Light[] sceneLights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < sceneLights.Length; i++)
            {
                if (sceneLights[i].name == "Rift Light") riftLight = sceneLights[i];
                else if (sceneLights[i].name == "Hero Readability Fill") heroFill = sceneLights[i];
            }
        }

        private void CreateBossFractures()
        {
            // The root sits 0.072 above this object.
            bossFractureRoot = new GameObject("Reusable Boss Phase Floor Fractures").transform;
            bossFractureRoot.SetParent(transform, false);
            bossFractureRoot.localPosition = Vector3.up * 0.072f;
            int count = Application.isMobilePlatform ? 10 : 14;
            for (int i = 0; i < count; i++)
            {
                // Strips are spread evenly around a circle; on desktop the step is 360/14 ≈ 25.7°.
                // The wobble cycles through −7°, 0° and +7° so the ring is not perfectly regular.
                float angle = i * Mathf.PI * 2f / count;
                float wobble = ((i % 3) - 1) * 7f * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Cos(angle + wobble), 0f, Mathf.Sin(angle + wobble));
                GameObject fracture = GameObject.CreatePrimitive(PrimitiveType.Cube);
                fracture.name = $"Boss Phase Fracture {i + 1}";
                fracture.transform.SetParent(bossFractureRoot, false);
                fracture.transform.localRotation = Quaternion.LookRotation(direction);
                Collider collider = fracture.GetComponent<Collider>();
                // Removes the cube's collider so the strips don't take part in physics.
                if (collider != null) Destroy(collider);
                Renderer renderer = fracture.GetComponent<Renderer>();
                RuntimeMaterials.ApplyGlow(renderer, new Color(1f, 0.18f, 0.42f), 3f);
                // Starting radius cycles 0.7, 1.04, 1.38. Length cycles 3.8 to 5.24 in steps of
                // 0.48. Width alternates 0.085 and 0.06.
                float startRadius = 0.7f + (i % 3) * 0.34f;
                float length = 3.8f + (i % 4) * 0.48f;
                float width = i % 2 == 0 ? 0.085f : 0.06f;
                // The delay staggers emergence by index, up to 13/14 × 0.22 ≈ 0.204 of the
                // progress for the last desktop strip.
                bossFractures.Add(new BossFractureState(fracture.transform, renderer, direction, startRadius, length, width,
                    (float)i / count * 0.22f));
            }
            // Hidden until PlayBossFracture activates it.
            bossFractureRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Restarts the timer even if strips are mid-animation, and recolors every strip for the
        /// current archetype and phase.
        /// </summary>
        private void PlayBossFracture()
        {
            if (!BossFracturePresentationReady) return;
            bossFractureRemaining = BossFractureDuration;
            bossFractureRoot.gameObject.SetActive(true);
            Color baseColor = bossArchetype == EnemyArchetype.RiftWarden
                ? (bossPhase == 3 ? new Color(0.52f, 0.28f, 1f) : new Color(0.18f, 0.82f, 1f))
                : (bossPhase == 3 ? new Color(1f, 0.2f, 0.08f) : new Color(0.86f, 0.2f, 1f));
            for (int i = 0; i < bossFractures.Count; i++)
            {
                if (bossFractures[i].Renderer != null)
                    RuntimeMaterials.ApplyGlow(bossFractures[i].Renderer, baseColor, bossPhase == 3 ? 4.2f : 3.4f);
            }
        }

        /// <summary>
        /// 1.65 matches the divisor of the arrival envelope in Update, so the envelope spans
        /// exactly one half sine.
        /// </summary>
        public void PlayBossArrival() => bossArrival = 1.65f;

        /// <summary>
        /// Sets targets only; Update eases toward them. bossPhase and the rift light intensity are
        /// unchanged. victoryState raises the floor weight to 0.64 and stops the boss ambient
        /// override.
        /// </summary>
        public void SetResult(bool victory)
        {
            victoryState = victory;
            targetPrimary = victory ? new Color(0.22f, 1f, 0.7f) : new Color(0.22f, 0.025f, 0.08f);
            targetSecondary = victory ? new Color(1f, 0.72f, 0.2f) : new Color(0.22f, 0.06f, 0.3f);
            targetFloor = victory ? new Color(0.06f, 0.28f, 0.24f) : new Color(0.08f, 0.015f, 0.035f);
            targetAmbient = victory ? new Color(0.18f, 0.32f, 0.3f) : new Color(0.07f, 0.02f, 0.06f);
            targetAmbientIntensity = victory ? 1.08f : 0.42f;
            targetRiftLightColor = victory ? new Color(0.5f, 1f, 0.82f) : new Color(0.34f, 0.08f, 0.16f);
            targetFillColor = victory ? new Color(1f, 0.82f, 0.4f) : new Color(0.3f, 0.08f, 0.18f);
            targetIntensity = victory ? 1.35f : 0.28f;
            wavePulse = victory ? 1.4f : 0f;
        }

        /// <summary>
        /// Hides the fracture root, clears the boss state, then snaps to wave one. The rift and
        /// fill light targets are left unchanged.
        /// </summary>
        public void ResetState()
        {
            bossArrival = 0f;
            bossPhase = 0;
            bossArchetype = EnemyArchetype.SwarmHeart;
            victoryState = false;
            bossFractureRemaining = 0f;
            if (bossFractureRoot != null) bossFractureRoot.gameObject.SetActive(false);
            SetWave(1, true);
        }

        private void Update()
        {
            if (!initialized) return;
            // Lerp with deltaTime × k gives frame-rate-dependent easing. The update order matters:
            // combat lighting reads currentPrimary after it has been eased.
            currentPrimary = Color.Lerp(currentPrimary, targetPrimary, Time.deltaTime * 2.2f);
            currentSecondary = Color.Lerp(currentSecondary, targetSecondary, Time.deltaTime * 2.2f);
            currentFloor = Color.Lerp(currentFloor, targetFloor, Time.deltaTime * 1.65f);
            currentAmbient = Color.Lerp(currentAmbient, targetAmbient, Time.deltaTime * 1.8f);
            currentIntensity = Mathf.Lerp(currentIntensity, targetIntensity, Time.deltaTime * 2.2f);
            currentAmbientIntensity = Mathf.Lerp(currentAmbientIntensity, targetAmbientIntensity, Time.deltaTime * 1.8f);
            wavePulse = Mathf.MoveTowards(wavePulse, 0f, Time.deltaTime * 0.85f);
            bossArrival = Mathf.MoveTowards(bossArrival, 0f, Time.deltaTime);
            AnimateBossFractures();
            // Example: bossArrival 1.65 gives sin(0) = 0, 0.825 gives sin(π/2) = 1, and 0 takes
            // the zero branch. The boost rises and falls over 1.65 s.
            float arriveEnvelope = bossArrival > 0f ? Mathf.Sin((1f - bossArrival / 1.65f) * Mathf.PI) : 0f;
            ApplyState(arriveEnvelope);
            UpdateCombatLighting();
        }

        /// <summary>
        /// Places the key light over the party and the rim light behind the current target, and
        /// attenuates both as the combat effect count climbs.
        /// </summary>
        private void UpdateCombatLighting()
        {
            if (partyKeyLight == null || targetRimLight == null) return;
            // Looks the game up again only when the field holds a C# null.
            if (ReferenceEquals(game, null)) game = FindFirstObjectByType<AscentGame>();
            if (game?.Player == null) return;
            Vector3 focus = game.Player.transform.position;
            // Focus is the mean position of the player and the companions that are not downed. For
            // example, a player at (0,0,0) and a companion at (4,0,2) give (2,0,1).
            int partyMembers = 1;
            foreach (CoopCompanion companion in game.Companions)
            {
                if (companion == null || companion.IsDowned) continue;
                focus += companion.transform.position;
                partyMembers++;
            }
            focus /= partyMembers;
            Camera activeCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (actorReadabilityFill != null && activeCamera != null)
            {
                // This dim directional source is unshadowed and culling-masked to the
                // actor layers; it turns with the actual lens so rotating the view can
                // never relight the whole temple stage.
                actorReadabilityFill.transform.rotation = activeCamera.transform.rotation;
            }
            // The camera forward is flattened to the ground plane. A camera looking nearly
            // straight down falls back to world forward.
            Vector3 cameraForward = activeCamera != null ? activeCamera.transform.forward : Vector3.forward;
            cameraForward.y = 0f;
            if (cameraForward.sqrMagnitude < 0.01f) cameraForward = Vector3.forward;
            else cameraForward.Normalize();
            // Places the key on the camera's side of the party and above it: 3.6 back and 3.1 up
            // on desktop.
            Vector3 keyTarget = focus - cameraForward * (Application.isMobilePlatform ? 2.1f : 3.6f)
                                + Vector3.up * (Application.isMobilePlatform ? 3.8f : 3.1f);
            // Using 1 − exp(−dt × 5) keeps the smoothing rate independent of frame rate: about
            // 0.08 per frame at 60 fps.
            partyKeyLight.transform.position = Vector3.Lerp(partyKeyLight.transform.position, keyTarget,
                1f - Mathf.Exp(-Time.deltaTime * 5f));
            // Aims at a point 0.85 above the party focus.
            partyKeyLight.transform.rotation = Quaternion.LookRotation(focus + Vector3.up * 0.85f - partyKeyLight.transform.position, Vector3.up);
            // A faint luminous stage key preserves a material aggregate's own hue.
            // A strong white source, by contrast, turns distant actor shading into
            // a wash and erases the cyan/orange/red lineage contrast in combat.
            partyKeyLight.color = Color.Lerp(Color.white, currentPrimary,
                Application.isMobilePlatform ? 0.16f : 0.22f);
            // Pull the key back gently as combat effect density climbs.
            float crowdPressure = Mathf.InverseLerp(Application.isMobilePlatform ? 10f : 18f,
                Application.isMobilePlatform ? 24f : 52f, CombatVfxBudget.ActiveCount);
            float targetExposureScale = Mathf.Lerp(1f, Application.isMobilePlatform ? 0.72f : 0.68f, crowdPressure);
            combatExposureScale = Mathf.Lerp(combatExposureScale, targetExposureScale,
                1f - Mathf.Exp(-Time.deltaTime * 8f));
            // Counts each frame that the target is attenuated, even slightly.
            if (targetExposureScale < 0.995f) CombatExposureAttenuationApplications++;
            MinimumCombatExposureScale = Mathf.Min(MinimumCombatExposureScale, combatExposureScale);
            // Mathf.Lerp clamps its factor, so currentIntensity ≥ 1.62 caps the factor at 1.08. On
            // desktop wave one (1.0), the factor is 0.92 + 0.16 × 0.617 ≈ 1.019, giving about
            // 1.51.
            partyKeyLight.intensity = (Application.isMobilePlatform ? 0.78f : 1.48f)
                                      * Mathf.Lerp(0.92f, 1.08f, currentIntensity / 1.62f) * combatExposureScale;
            CombatLightingTrackingUpdates++;

            EnemyAgent target = game.Player.PresentationTarget;
            // A target needs desktop, must not be dying, and must be within 14 units of the party
            // focus. Otherwise the rim light turns off.
            bool hasTarget = !Application.isMobilePlatform && target != null && !target.IsDying
                             && Vector3.Distance(focus, target.transform.position) <= 14f;
            targetRimLight.enabled = hasTarget;
            if (!hasTarget) return;
            // The visual centre carries lifecycle/lineage silhouette presentation, so the
            // rim tracks that contract instead of assuming the old collider-pivot body layout.
            Vector3 targetCenter = target.GetComponent<EnemyVisual>()?.CenterVfxPosition
                ?? target.transform.position + Vector3.up;
            // Puts the rim light 2.1 beyond the target on the side away from the camera and 1.65
            // up, so it lights the target from behind.
            Vector3 light = activeCamera != null
                ? targetCenter - activeCamera.transform.position : Vector3.forward;
            light.y = 0f;
            if (light.sqrMagnitude < 0.01f) light = Vector3.forward;
            else light.Normalize();
            Vector3 rimTarget = targetCenter + light * 2.1f + Vector3.up * 1.65f;
            targetRimLight.transform.position = Vector3.Lerp(targetRimLight.transform.position, rimTarget,
                1f - Mathf.Exp(-Time.deltaTime * 7f));
            targetRimLight.transform.rotation = Quaternion.LookRotation(targetCenter - targetRimLight.transform.position, Vector3.up);
            targetRimLight.color = Color.Lerp(currentSecondary, Color.white, 0.12f);
            // At exposure 0.68 the factor is 0.82 + 0.18 × 0.68 ≈ 0.94.
            targetRimLight.intensity = (target.IsBoss ? 3.1f : 2.2f) * Mathf.Lerp(0.82f, 1f, combatExposureScale);
            TargetRimTrackingUpdates++;
        }
        /// <summary>
        /// Progress runs from 0 to 1 over 1.75 s. Each strip grows over 0.42 of the progress after
        /// its delay, and all strips shrink over the final 28%.
        /// </summary>
        private void AnimateBossFractures()
        {
            if (bossFractureRemaining <= 0f || bossFractureRoot == null) return;
            bossFractureRemaining = Mathf.Max(0f, bossFractureRemaining - Time.deltaTime);
            float progress = 1f - bossFractureRemaining / BossFractureDuration;
            for (int i = 0; i < bossFractures.Count; i++)
            {
                BossFractureState fracture = bossFractures[i];
                if (fracture.Transform == null) continue;
                float emerge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - fracture.Delay) / 0.42f));
                float fade = 1f - Mathf.SmoothStep(0.72f, 1f, progress);
                // Cubes are centered, so offsetting by half the current length keeps each strip's
                // inner end at its start radius while it grows outward. A small sine lift arcs
                // them during playback.
                fracture.Transform.localPosition = fracture.Direction * (fracture.StartRadius + fracture.Length * emerge * 0.5f)
                                                   + Vector3.up * (Mathf.Sin(progress * Mathf.PI) * 0.035f);
                // The 0.01 floor keeps the length from collapsing to zero before a strip emerges.
                fracture.Transform.localScale = new Vector3(fracture.Width * fade, 0.045f * fade,
                    Mathf.Max(0.01f, fracture.Length * emerge));
            }
            // The root is hidden on the frame the timer reaches zero.
            if (bossFractureRemaining > 0f) return;
            bossFractureRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Pushes the current values everywhere. Example: intensity 1.42 with a full wave pulse
        /// gives 1.42 × 1.3 = 1.846, and primary emission on desktop is about 1.846 × 0.38 × 0.3 ≈
        /// 0.21.
        /// </summary>
        private void ApplyState(float bossEnvelope)
        {
            float breath = Mathf.Sin(Time.time * 2.5f) * 0.035f;
            float targetWaveIntensity = currentIntensity * (1f + wavePulse * 0.3f + bossEnvelope * 0.65f);
            // Desktop quiets the decorative emission so a dominant border does not
            // overwhelm the stage.
            float prototypeScale = Application.isMobilePlatform ? 1f : 0.3f;
            float prototypeWaveIntensity = Application.isMobilePlatform ? 0.62f : 0.45f;
            ApplyMaterials(primaryMaterials, RiftTempleEnvironment.DecorativeTint(currentPrimary),
                targetWaveIntensity * 0.38f * prototypeScale, prototypeWaveIntensity);
            ApplyMaterials(secondaryMaterials, RiftTempleEnvironment.DecorativeTint(currentSecondary),
                targetWaveIntensity * 0.32f * prototypeScale, prototypeWaveIntensity);
            // The core floor uses the raw primary color with faint emission and a dim 0.12 base.
            ApplyMaterials(coreFloorMaterials, currentPrimary, targetWaveIntensity * 0.08f, 0.12f);
            for (int i = 0; i < floorMaterials.Count; i++)
            {
                if (floorMaterials[i].Material != null)
                    floorMaterials[i].Material.SetColor(floorMaterials[i].ColorProperty,
                        // The floor keeps part of its authored color so the slate/granite
                        // contrast survives every tint.
                        Color.Lerp(floorMaterials[i].BaseColor, currentFloor,
                            victoryState ? 0.64f
                                : bossPhase > 0 ? BossFloorPhaseTintWeight : 0.28f));
            }
            // Outside a boss phase, or in victory, ambient follows currentAmbient directly.
            RenderSettings.ambientLight = bossPhase > 0 && !victoryState
                ? Color.Lerp(new Color(0.24f, 0.27f, 0.38f), currentAmbient, BossAmbientPhaseTintWeight)
                : currentAmbient;
            RenderSettings.ambientIntensity = currentAmbientIntensity;
            if (riftLight != null)
            {
                // These lights ease here by deltaTime × 2, so even immediate setters only move
                // them part of the way.
                riftLight.color = Color.Lerp(riftLight.color, targetRiftLightColor, Time.deltaTime * 2f);
                riftLight.intensity = Mathf.Lerp(riftLight.intensity, targetRiftLightIntensity, Time.deltaTime * 2f);
            }
            if (heroFill != null)
            {
                heroFill.color = Color.Lerp(heroFill.color, targetFillColor, Time.deltaTime * 2f);
                heroFill.intensity = Mathf.Lerp(heroFill.intensity, targetFillIntensity, Time.deltaTime * 2f);
            }
            // Example peak: breath 0.035, a full pulse (+0.09) and full envelope (+0.24) give
            // 1.365× the authored scale.
            if (core != null) core.localScale = coreScale * (1f + breath + wavePulse * 0.09f + bossEnvelope * 0.24f);
            // The gate rune stretches in x and y only. At the envelope peak, y reaches 1.8×.
            if (gateRune != null) gateRune.localScale = new Vector3(gateScale.x * (1f + wavePulse * 0.12f + bossEnvelope * 0.28f),
                gateScale.y * (1f + bossEnvelope * 0.8f), gateScale.z);
            foreach (LightState state in lights)
            {
                if (state.Light == null) continue;
                state.Light.color = RiftTempleEnvironment.DecorativeTint(state.IsSecondary
                    ? currentSecondary : currentPrimary);
                state.Light.intensity = state.BaseIntensity * targetWaveIntensity * (1f + bossEnvelope * 0.45f);
            }
        }

        /// <summary>
        /// The base color is the hue scaled by surfaceScale, and the emission is the hue times the
        /// emission factor.
        /// </summary>
        private static void ApplyMaterials(List<Material> materials, Color color, float emission,
            float surfaceScale = 0.62f)
        {
            foreach (Material material in materials)
            {
                if (material == null) continue;
                // The role's hue is carried by its emission; a smaller base wash keeps
                // the emissive trim readable against its surface.
                Color surface = color * surfaceScale;
                // Multiplying a Color scales alpha too, so alpha is restored to the unscaled
                // value.
                surface.a = color.a;
                if (material.HasProperty(BaseColorId)) material.SetColor(BaseColorId, surface);
                else if (material.HasProperty(ColorId)) material.SetColor(ColorId, surface);
                if (material.HasProperty(EmissionColorId)) material.SetColor(EmissionColorId, color * emission);
            }
        }
        /// <summary>
        /// Summed absolute RGB difference; alpha is ignored.
        /// </summary>
        private static float ColorDistance(Color left, Color right) => Mathf.Abs(left.r - right.r) + Mathf.Abs(left.g - right.g) + Mathf.Abs(left.b - right.b);

        /// <summary>
        /// Authored intensity is captured once so ApplyState never compounds its scaling.
        /// </summary>
        private readonly struct LightState
        {
            public readonly Light Light;
            public readonly float BaseIntensity;
            public readonly bool IsSecondary;

            public LightState(Light light, float baseIntensity, bool isSecondary)
            {
                Light = light;
                BaseIntensity = baseIntensity;
                IsSecondary = isSecondary;
            }
        }

        private readonly struct FloorMaterialState
        {
            public readonly Material Material;
            public readonly int ColorProperty;
            public readonly Color BaseColor;

            public FloorMaterialState(Material material, int colorProperty, Color baseColor)
            {
                Material = material;
                ColorProperty = colorProperty;
                BaseColor = baseColor;
            }
        }

        /// <summary>
        /// Held by value in the list. Animation writes only to the Transform, so the stored copies
        /// never need updating.
        /// </summary>
        private readonly struct BossFractureState
        {
            public readonly Transform Transform;
            public readonly Renderer Renderer;
            public readonly Vector3 Direction;
            public readonly float StartRadius;
            public readonly float Length;
            public readonly float Width;
            public readonly float Delay;

            public BossFractureState(Transform transform, Renderer renderer, Vector3 direction, float startRadius,
                float length, float width, float delay)
            {
                Transform = transform;
                Renderer = renderer;
                Direction = direction;
                StartRadius = startRadius;
                Length = length;
                Width = width;
                Delay = delay;
            }
        }
    }
}
