/*
 * Builds a collider-free decorative group under a rotating child of the enemy and animates it each
 * frame. Configure must run first: it picks a colour and part layout from the elite modifier, with
 * Bulwark and Charger handled explicitly and every other modifier getting the four-sphere layout,
 * and Update does nothing until that root exists.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// Purely visual silhouette orbiting an elite's hitbox and health bar.
    public sealed class EliteEnemyAdornment : MonoBehaviour
    {
        EliteModifier modifier;
        Transform rotatingRoot;

        public void Configure(EliteModifier elite)
        {
            modifier = elite;
            rotatingRoot = new GameObject($"{elite} Elite Adornment").transform;
            rotatingRoot.SetParent(transform, false);
            Color color = elite == EliteModifier.Bulwark
                ? new Color(0.2f, 0.78f, 1f)
                : elite == EliteModifier.Charger ? new Color(1f, 0.45f, 0.1f) : new Color(1f, 0.22f, 0.32f);
            if (elite == EliteModifier.Bulwark)
            {
                // Three plates 120 degrees apart at radius 1.25, each turned by its own angle so
                // it faces outward.
                for (int index = 0; index < 3; index++)
                    CreatePart(PrimitiveType.Cube, $"Aegis Plate {index + 1}", Quaternion.Euler(0, index * 120, 0) * Vector3.forward * 1.25f + Vector3.up * 0.25f, new Vector3(0.72f, 0.95f, 0.12f), Quaternion.Euler(0, index * 120, 0), color);
            }
            else if (elite == EliteModifier.Charger)
            {
                CreatePart(PrimitiveType.Cylinder, "Charge Horn Left", new Vector3(-0.38f, 0.85f, 0.58f), new Vector3(0.13f, 0.55f, 0.13f), Quaternion.Euler(62, 0, 18), color);
                CreatePart(PrimitiveType.Cylinder, "Charge Horn Right", new Vector3(0.38f, 0.85f, 0.58f), new Vector3(0.13f, 0.55f, 0.13f), Quaternion.Euler(62, 0, -18), color);
            }
            else
            {
                // Four spheres 90 degrees apart at radius 0.9; rotation is identity because a
                // sphere looks the same turned.
                for (int index = 0; index < 4; index++)
                    CreatePart(PrimitiveType.Sphere, $"Volatile Core {index + 1}", Quaternion.Euler(0, index * 90, 0) * Vector3.forward * 0.9f + Vector3.up * 0.45f, Vector3.one * 0.28f, Quaternion.identity, color);
            }
        }

        GameObject CreatePart(PrimitiveType primitive, string partName, Vector3 position, Vector3 scale, Quaternion rotation, Color color)
        {
            var part = GameObject.CreatePrimitive(primitive);
            part.name = partName; part.transform.SetParent(rotatingRoot, false);
            part.transform.localPosition = position; part.transform.localScale = scale; part.transform.localRotation = rotation;
            // Removing the primitive's default collider keeps the parts out of physics and hit
            // detection.
            var collider = part.GetComponent<Collider>(); if (collider != null) Destroy(collider);
            RuntimeMaterials.ApplyCharacterTint(part.GetComponent<Renderer>(), color);
            return part;
        }

        void Update()
        {
            if (rotatingRoot == null) return;
            // Degrees per second: Volatile 95, Bulwark 34, anything else 8.
            float rate = modifier == EliteModifier.Volatile ? 95f : modifier == EliteModifier.Bulwark ? 34f : 8f;
            rotatingRoot.Rotate(0, rate * Time.deltaTime, 0);
            if (modifier == EliteModifier.Volatile)
            {
                // Scale oscillates between 0.91 and 1.09 at 9 radians per second of game time.
                float pulse = 1f + Mathf.Sin(Time.time * 9f) * 0.09f;
                rotatingRoot.localScale = Vector3.one * pulse;
            }
        }
    }
}
