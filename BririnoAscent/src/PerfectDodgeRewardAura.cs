/*
 * Shows a small role-specific orbit of primitives around the hero while the perfect dodge bonus is
 * ready. `Update` waits for a hero and role, rebuilds the geometry through `Build` whenever the
 * role id changes, and shows or hides the root. While the aura is visible, `Update` moves its
 * pieces each frame. `Build` fills `orbitPieces` and `baseScales` as matched lists, one entry per
 * piece at the same index. `CreatePrimitive` strips colliders so the aura has no physical
 * presence.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Role-owned, non-interactive presentation for the ready perfect dodge bonus.
    /// Primitive geometry, no colliders.
    /// </summary>
    public sealed class PerfectDodgeRewardAura : MonoBehaviour
    {
        private PlayerHero hero;
        private CharacterVisual visual;
        private Transform auraRoot;
        private readonly List<Transform> orbitPieces = new();
        private readonly List<Vector3> baseScales = new();
        private Transform socketCore;
        private HeroRoleId builtRole;
        private bool hasBuiltRole;
        /// <summary>
        /// Running orbit angle in degrees. It grows by the role speed each frame and is reset to
        /// zero on every rebuild.
        /// </summary>
        private float phase;

        private void Awake() => hero = GetComponent<PlayerHero>();

        private void Update()
        {
            if (hero == null || hero.Role == null)
            {
                return;
            }

            // The visual is fetched lazily on the first frame that has a role, not in `Awake`.
            if (visual is null)
            {
                visual = GetComponent<CharacterVisual>();
            }

            // A rebuild follows a role switch; the flag also covers the first frame, when
            // `builtRole` still holds its default value.
            if (!hasBuiltRole || builtRole != hero.Role.Id)
            {
                Build(hero.Role);
            }

            bool visible = hero.IsPerfectDodgeBonusReady && !hero.IsDefeated;
            // `SetActive` is called only when the wanted state differs from the current one. When
            // nothing changes and the aura is hidden, the method returns early.
            if (auraRoot == null || auraRoot.gameObject.activeSelf == visible)
            {
                if (!visible)
                {
                    return;
                }
            }
            else
            {
                auraRoot.gameObject.SetActive(visible);
            }

            if (!visible)
            {
                return;
            }

            // Degrees per second: Lumi 190, Bram 70, every other role 135.
            float speed = builtRole == HeroRoleId.Lumi ? 190f : builtRole == HeroRoleId.Bram ? 70f : 135f;
            phase += Time.deltaTime * speed;
            Vector3 center = visual != null ? visual.CenterVfxPosition : transform.position + Vector3.up * 0.9f;
            auraRoot.position = center;
            // The rotation is reset each frame so the orbit stays level in the world even though
            // the root is parented to the hero.
            auraRoot.rotation = Quaternion.identity;
            float radius = builtRole == HeroRoleId.Bram ? 0.72f : builtRole == HeroRoleId.Nox ? 0.5f : 0.58f;
            for (int index = 0; index < orbitPieces.Count; index++)
            {
                // Pieces are spread evenly around the circle: with 5 pieces, piece 2 sits 144°
                // ahead of piece 0.
                float angle = (phase + index * 360f / orbitPieces.Count) * Mathf.Deg2Rad;
                float height = builtRole == HeroRoleId.Bram
                    ? Mathf.Sin(angle * 2f) * 0.08f
                    : Mathf.Sin(angle * 1.5f) * 0.16f;
                orbitPieces[index].localPosition = new Vector3(
                    Mathf.Cos(angle) * radius,
                    height,
                    Mathf.Sin(angle) * radius);
                orbitPieces[index].localRotation = Quaternion.Euler(
                    builtRole == HeroRoleId.Bram ? 0f : 35f,
                    -phase - index * 35f,
                    builtRole == HeroRoleId.Bram ? 12f : 45f);
                // Each piece pulses within ±12% of its built scale; adding `index` offsets the
                // pulses from one another.
                orbitPieces[index].localScale = baseScales[index] *
                    (1f + Mathf.Sin(Time.time * 7f + index) * 0.12f);
            }

            if (socketCore != null)
            {
                // Nox's core follows a hand position and the other roles' cores follow a weapon
                // position; with no visual the core falls back to the aura centre.
                Vector3 socket = builtRole == HeroRoleId.Nox
                    ? visual?.GetHandVfxPosition(true) ?? center
                    : visual?.GetWeaponVfxPosition(builtRole != HeroRoleId.Bram) ?? center;
                socketCore.position = socket;
                socketCore.rotation = Quaternion.Euler(phase * 0.45f, phase, 0f);
                float pulse = 1.0f + Mathf.Sin(Time.time * 9f) * 0.16f;
                socketCore.localScale = Vector3.one * ((builtRole == HeroRoleId.Bram ? 0.18f : 0.13f) * pulse);
            }
        }

        private void Build(HeroRoleDefinition role)
        {
            if (auraRoot != null)
            {
                // The old root and its children are destroyed, and the lists are cleared next so
                // that no stale transforms stay behind.
                Destroy(auraRoot.gameObject);
            }

            orbitPieces.Clear();
            baseScales.Clear();
            socketCore = null;
            GameObject root = new("Perfect Dodge Reward Aura");
            auraRoot = root.transform;
            auraRoot.SetParent(transform, false);

            // Bram gets 6 pieces, Nox 3 and every other role 5; the index-based spacing in
            // `Update` adapts to the count.
            int pieceCount = role.Id == HeroRoleId.Bram ? 6 : role.Id == HeroRoleId.Nox ? 3 : 5;
            for (int index = 0; index < pieceCount; index++)
            {
                PrimitiveType type = role.Id == HeroRoleId.Nox
                    ? PrimitiveType.Cylinder
                    : PrimitiveType.Cube;
                Transform piece = CreatePrimitive(type,
                    $"{role.DisplayName} Reward Sigil {index + 1}", role.AccentColor);
                piece.SetParent(auraRoot, false);
                Vector3 scale = role.Id == HeroRoleId.Bram
                    ? new Vector3(0.2f, 0.34f, 0.055f)
                    : role.Id == HeroRoleId.Nox
                        ? new Vector3(0.16f, 0.018f, 0.16f)
                        : new Vector3(0.08f, 0.28f, 0.045f);
                piece.localScale = scale;
                orbitPieces.Add(piece);
                baseScales.Add(scale);
            }

            socketCore = CreatePrimitive(role.Id == HeroRoleId.Bram
                    ? PrimitiveType.Cube
                    : PrimitiveType.Sphere,
                $"{role.DisplayName} Reward Socket",
                Color.Lerp(role.AccentColor, Color.white, 0.48f));
            socketCore.SetParent(auraRoot, false);
            builtRole = role.Id;
            hasBuiltRole = true;
            phase = 0f;
            // The aura is built hidden; `Update` turns it on only once the bonus is ready.
            auraRoot.gameObject.SetActive(false);
        }

        private static Transform CreatePrimitive(
            PrimitiveType type, string objectName, Color color)
        {
            GameObject item = GameObject.CreatePrimitive(type);
            item.name = objectName;
            Collider collider = item.GetComponent<Collider>();
            if (collider != null)
            {
                // Primitives come with colliders, which are removed so the aura never blocks
                // movement or hits.
                Destroy(collider);
            }

            RuntimeMaterials.ApplyTint(item.GetComponent<Renderer>(), color);
            return item.transform;
        }
    }
}
