/*
 * Plays a short reward animation for three specialist enemy types. Play spawns a carrier object,
 * builds its visual from an imported prefab or from procedural primitives, and registers it in a
 * static list. Update then raises it for 0.68 seconds, sweeps and shrinks it toward the player
 * until 1.55 seconds, and destroys it, which removes it from the list. Static counters record how
 * many presentations started, which archetypes were shown and the fewest visual parts any one of
 * them used.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Short celebratory presentation of a specialist reward relic: it rises
    /// above the defeated specialist, spins, then sweeps into the player.
    /// </summary>
    public sealed class SpecialistRelicPresentation : MonoBehaviour
    {
        private const float PresentDuration = 1.55f;
        /// <summary>
        /// Live presentations: added by Play and removed in OnDestroy, so ActiveCount drops only
        /// when a carrier is actually destroyed.
        /// </summary>
        private static readonly List<SpecialistRelicPresentation> Active = new List<SpecialistRelicPresentation>();
        /// <summary>
        /// Player transform captured at start; when it is null the relic rises and then stays where
        /// the rise left it until it is destroyed.
        /// </summary>
        private Transform target;
        private Vector3 origin;
        private float elapsed;
        private Color color;

        public EnemyArchetype Archetype { get; private set; }
        public int VisualParts { get; private set; }
        public bool UsesImportedPrefab { get; private set; }

        /// <summary>Cumulative mask of the distinct relic models presented.</summary>
        public static int PresentationMask { get; private set; }

        /// <summary>Count of reward presentations started by this process.</summary>
        public static int PresentationSequence { get; private set; }
        /// <summary>
        /// Starts at int.MaxValue, so it reads that value until the first presentation has run.
        /// </summary>
        public static int MinimumVisualParts { get; private set; } = int.MaxValue;
        public static int ActiveCount => Active.Count;

        /// <summary>Presents the relic of a defeated specialist above its
        /// position, then sweeps it into the player without a pickup prompt.
        /// An imported prefab is preferred; the procedural forms below are
        /// the fallback.</summary>
        public static void Play(AscentGame game, EnemyArchetype archetype, Vector3 worldPosition)
        {
            // || binds more loosely than &&, so this returns when game is null or when the
            // archetype is none of the three specialists.
            if (game == null || archetype != EnemyArchetype.MoonwellCorruptor &&
                archetype != EnemyArchetype.VaultCustodian && archetype != EnemyArchetype.TrialChampion) return;
            GameObject carrier = new GameObject(DisplayName(archetype) + " Reward Presentation");
            SpecialistRelicPresentation relic = carrier.AddComponent<SpecialistRelicPresentation>();
            relic.Archetype = archetype;
            // The start height is fixed at 0.45 whatever Y was passed; the ring below is drawn at
            // ground level.
            relic.origin = new Vector3(worldPosition.x, 0.45f, worldPosition.z);
            relic.transform.position = relic.origin;
            relic.transform.localScale = Vector3.one * 1.25f;
            relic.target = game.Player == null ? null : game.Player.transform;
            relic.color = RelicColor(archetype);
            relic.BuildVisual();
            Active.Add(relic);
            PresentationSequence++;
            // Sets one bit per archetype, indexed by its enum value minus two; presenting the same
            // archetype again leaves the mask unchanged.
            PresentationMask |= 1 << ((int)archetype - 2);
            MinimumVisualParts = Mathf.Min(MinimumVisualParts, relic.VisualParts);
            CombatVfx.Ring(new Vector3(worldPosition.x, 0, worldPosition.z), relic.color, 1.45f, 0.24f, 0f, false, 1f, 1f, 1f);
            CombatFeedback.Play(CombatCue.RewardCollect, false);
        }

        /// <summary>
        /// Looks up Rewards/Specialists/ plus the display name without spaces, for example
        /// VERDANTSIGIL. A found prefab skips both the procedural parts and the halo, and its part
        /// count is its renderer count, at least one.
        /// </summary>
        private void BuildVisual()
        {
            GameObject import = Resources.Load<GameObject>("Rewards/Specialists/" + DisplayName(Archetype).Replace(" ", string.Empty));
            if (import != null)
            {
                GameObject authoredRelic = Instantiate(import, transform);
                authoredRelic.name = "Imported Specialist Relic";
                UsesImportedPrefab = true;
                VisualParts = Mathf.Max(1, authoredRelic.GetComponentsInChildren<Renderer>(true).Length);
                return;
            }

            if (Archetype == EnemyArchetype.MoonwellCorruptor) BuildMoonwell();
            else if (Archetype == EnemyArchetype.VaultCustodian) BuildVault();
            else BuildTrial();

            // Eight halo segments are distributed around Y.
            for (int i = 0; i < 8; i++)
            {
                // Segments sit 45 degrees apart on a 0.62 radius, each turned by its own angle so
                // all share one orientation relative to the ring; every procedural relic thus ends
                // with 3 core parts plus 8 halo parts, 11 in all.
                float theta = Mathf.PI * 2 * i / 8f;
                AddPart(PrimitiveType.Cube, "Relic Halo Segment",
                    new Vector3(Mathf.Cos(theta) * 0.62f, 0, Mathf.Sin(theta) * 0.62f),
                    new Vector3(0.22f, 0.035f, 0.07f), Quaternion.Euler(0, -i * 45f, 0), Color.Lerp(color, Color.white, 0.18f));
            }
        }

        private void BuildMoonwell()
        {
            AddPart(PrimitiveType.Sphere, "Verdant Moon Core", Vector3.zero, Vector3.one * 0.34f, Quaternion.identity, color);
            AddPart(PrimitiveType.Sphere, "Cleansed Moon", new Vector3(0, 0.32f, 0), new Vector3(0.2f, 0.08f, 0.2f), Quaternion.Euler(18, 0, 0), Color.white);
            AddPart(PrimitiveType.Cylinder, "Moonwell Ring", Vector3.zero, new Vector3(0.48f, 0.025f, 0.48f),
                Quaternion.identity, Color.Lerp(color, Color.white, 0.32f));
        }

        private void BuildVault()
        {
            AddPart(PrimitiveType.Cube, "Vaultheart Prism", Vector3.zero, Vector3.one * 0.36f, Quaternion.Euler(35, 45, 35), color);
            AddPart(PrimitiveType.Cube, "Vault Seal Horizontal", Vector3.zero, new Vector3(0.72f, 0.09f, 0.09f), Quaternion.Euler(0, 45, 0), Color.white);
            AddPart(PrimitiveType.Cube, "Vault Seal Vertical", Vector3.zero, new Vector3(0.09f, 0.72f, 0.09f), Quaternion.Euler(0, 45, 0), Color.white);
        }

        private void BuildTrial()
        {
            AddPart(PrimitiveType.Cube, "Ascendant Blade Left", new Vector3(-0.14f, 0.12f, 0), new Vector3(0.09f, 0.78f, 0.075f), Quaternion.Euler(0, 0, -34), color);
            AddPart(PrimitiveType.Cube, "Ascendant Blade Right", new Vector3(0.14f, 0.12f, 0), new Vector3(0.09f, 0.78f, 0.075f), Quaternion.Euler(0, 0, 34), Color.Lerp(color, Color.white, 0.24f));
            AddPart(PrimitiveType.Cube, "Trial Guard", new Vector3(0, -0.08f, 0), new Vector3(0.72f, 0.08f, 0.12f), Quaternion.identity, Color.white);
        }

        /// <summary>Visual parts are intentionally noncolliding and side-effect
        /// free, so the celebration never blocks the sweep or becomes a prompt.</summary>
        private void AddPart(PrimitiveType primitive, string partName, Vector3 localPosition, Vector3 localScale, Quaternion localRotation, Color tint)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = partName;
            part.transform.SetParent(transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            part.transform.localRotation = localRotation;
            // Destroy removes the collider at the end of the frame rather than immediately.
            Collider colliderToRemove = part.GetComponent<Collider>();
            if (colliderToRemove != null) Destroy(colliderToRemove);
            RuntimeMaterials.ApplyGlow(part.GetComponent<Renderer>(), tint, 2.2f);
            // Counted only here, so a procedural relic's VisualParts equals its number of AddPart
            // calls.
            VisualParts++;
        }

        private void Update()
        {
            // Unscaled time keeps the animation at normal speed while Time.timeScale is slowed or
            // zero.
            elapsed += Time.unscaledDeltaTime;
            transform.Rotate(30 * Time.unscaledDeltaTime, 115 * Time.unscaledDeltaTime, 18 * Time.unscaledDeltaTime, Space.World);
            // Rise: at elapsed 0.34 the height is SmoothStep(0, 1.25, 0.5) = 0.625 above origin.
            if (elapsed < 0.68f) transform.position = origin + Vector3.up * Mathf.SmoothStep(0, 1.25f, elapsed / 0.68f);
            else if (target != null)
            {
                // Sweep: at elapsed 1.115, t is 0.5, so the relic sits t*t = 0.25 of the way to a
                // point 0.9 above the player and is scaled to 0.685; squaring makes it start
                // slowly and speed up.
                float t = Mathf.InverseLerp(0.68f, PresentDuration, elapsed);
                Vector3 to = target.position + Vector3.up * 0.9f;
                transform.position = Vector3.Lerp(origin + Vector3.up * 1.25f, to, t * t);
                transform.localScale = Vector3.one * Mathf.Lerp(1.25f, 0.12f, t);
            }
            if (elapsed < PresentDuration) return;
            // The impact flash plays only when a target exists; the carrier is destroyed either
            // way once 1.55 seconds have passed.
            if (target != null) CombatVfx.Impact(target.position + Vector3.up * 0.9f, color, 0.24f, 0.16f, 0, false);
            Destroy(gameObject);
        }

        private void OnDestroy() => Active.Remove(this);

        private static Color RelicColor(EnemyArchetype archetype) => archetype switch
        {
            EnemyArchetype.MoonwellCorruptor => new Color(0.26f, 1f, 0.62f),
            EnemyArchetype.VaultCustodian => new Color(1f, 0.76f, 0.2f),
            _ => new Color(1f, 0.32f, 0.14f),
        };

        /// <summary>
        /// Also used for the carrier's name and the prefab path, so changing a display name changes
        /// which prefab gets loaded.
        /// </summary>
        public static string DisplayName(EnemyArchetype archetype) => archetype switch
        {
            EnemyArchetype.MoonwellCorruptor => "VERDANT SIGIL",
            EnemyArchetype.VaultCustodian => "VAULTHEART PRISM",
            EnemyArchetype.TrialChampion => "ASCENDANT CREST",
            _ => "SPECIALIST RELIC",
        };
    }
}
