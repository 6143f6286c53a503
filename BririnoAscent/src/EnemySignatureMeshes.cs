/*
 * Builds and caches the low-poly claw and rune meshes that replace default cube parts on Chaser
 * and RuneCaster enemies. Each property builds its mesh on first access and afterwards returns
 * that same instance, so all enemies share one mesh per shape. ReplacementFor chooses which shared
 * mesh, if any, fits an archetype, part name and source mesh. Build turns ring centres and radii
 * into a hexagonal tube closed by triangle fans to a top and a tip point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class EnemySignatureMeshes
    {
        static Mesh leftClaw, rightClaw, rune;
        public static Mesh LeftClaw { get => leftClaw ??= BuildClaw(-1); }
        public static Mesh RightClaw { get => rightClaw ??= BuildClaw(1); }
        public static Mesh Rune { get => rune ??= BuildRune(); }
        /// <summary>
        /// Returns null unless the source is a 24-vertex mesh named Cube and the part name is one
        /// of the archetype's signature names.
        /// </summary>
        public static Mesh ReplacementFor(EnemyArchetype archetype,
            string partName, Mesh source)
        {
            // Avatars can deliberately author another mesh on an extant part
            // name; only the default primitive may be replaced at runtime.
            if (source == null || source.name != "Cube" || source.vertexCount != 24)
                return null;
            if (archetype == EnemyArchetype.Chaser)
            {
                if (partName == "Rift Claw L" ||
                    partName == "Claw L") return LeftClaw;
                if (partName == "Rift Claw R" ||
                    partName == "Claw R") return RightClaw;
            }
            return archetype == EnemyArchetype.RuneCaster &&
                partName == "Rune Shard" ? Rune : null;
        }
        static Mesh BuildClaw(float side)
        {
            // The ring centres descend from y 0.5 to -0.38 and bend forward in z. Every x term is
            // scaled by side, so side -1 gives the exact mirror of side 1.
            var centers = new[] {
                new Vector3(-0.06f * side, 0.5f, -0.2f),
                new Vector3(-0.04f * side, 0.2f, -0.12f),
                new Vector3(0.03f * side, -0.15f, 0.12f),
                new Vector3(0.12f * side, -0.38f, 0.32f) };
            return Build("Ascent Hooked Rift Claw " + (side < 0 ? "L" : "R"),
                centers, new[] { .30f, .38f, .24f, .10f }, centers[0],
                new Vector3(.18f * side, -.50f, .49f), side);
        }
        static Mesh BuildRune() => Build("Ascent Faceted Orbit Rune",
            new[] { new Vector3(0, .18f, 0), new Vector3(0, -.12f, 0) },
            new[] { .36f, .50f }, new Vector3(-.08f, .5f, 0),
            new Vector3(.12f, -.5f, 0));
        static Mesh Build(string name, Vector3[] centers, float[] radii,
            Vector3 top, Vector3 tip, float mirror = 1)
        {
            // Six points per ring at 60 degree steps in the XZ plane. For example, side 1 of the
            // first rune ring (radius 0.36) sits at (0.18, 0.18, 0.312).
            const int sides = 6;
            var rings = new Vector3[centers.Length, sides];
            for (var ring = 0; ring < centers.Length; ring++)
                for (var side = 0; side < sides; side++)
                {
                    var theta = side * Mathf.PI * 2 / sides;
                    rings[ring, side] = centers[ring] + new Vector3(
                        Mathf.Cos(theta) * mirror, 0, Mathf.Sin(theta)) * radii[ring];
                }
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                // A mirrored part never carries a negative transform scale, so
                // reverse local winding before that transform can cull it.
                if (mirror > 0) (b, c) = (c, b);
                var start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            }
            // Each side adds one top-fan triangle, two triangles per band between adjacent rings
            // and one tip-fan triangle, giving 12 triangles per ring.
            for (var side = 0; side < sides; side++)
            {
                var next = (side + 1) % sides;
                Tri(top, rings[0, side], rings[0, next]);
                for (var ring = 0; ring < centers.Length - 1; ring++)
                {
                    Tri(rings[ring, side], rings[ring + 1, side], rings[ring + 1, next]);
                    Tri(rings[ring, side], rings[ring + 1, next], rings[ring, next]);
                }
                Tri(tip, rings[centers.Length - 1, next],
                    rings[centers.Length - 1, side]);
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            // No vertex is shared between triangles, so recalculated normals are flat per face,
            // matching the geometry probe's normal comparison.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
