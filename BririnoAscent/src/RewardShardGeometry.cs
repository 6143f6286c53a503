/*
 * Builds and caches one procedural faceted crystal mesh, which Crystal creates on first access and
 * then returns on every later read.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Procedural silhouettes for optional combat data decoration.</summary>
    internal static class RewardShardGeometry
    {
        /// <summary>
        /// Cached mesh; null until Crystal is first read.
        /// </summary>
        static Mesh crystal;

        /// <summary>Runtime-owned faceted crystal: 24 normal-bearing, unshared triangles.</summary>
        internal static Mesh Crystal => crystal != null ? crystal : crystal = Build();

        static Mesh Build()
        {
            var vertices = new Vector3[24 * 3];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var indices = new int[vertices.Length];
            var ring = new Vector3[6];
            var lower = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI * 2f / 6f;
                // Z is scaled by 0.85, which flattens the hexagon into an oval cross-section.
                var radial = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle) * .85f);
                // The upper ring (radius .38, y .18) is wider than the lower ring (radius .34, y
                // -.22).
                ring[i] = radial * .38f + Vector3.up * .18f;
                lower[i] = radial * .34f - Vector3.up * .22f;
            }
            int cursor = 0;
            void Add(Vector3 a, Vector3 b, Vector3 c)
            {
                var face = Vector3.Cross(b - a, c - a);
                // Swaps two corners when the face points inward, so callers may list corners in
                // either winding.
                if (Vector3.Dot(face, (a + b + c) / 3f) < 0) { var swap = c; c = b; b = swap; face = -face; }
                face.Normalize();
                vertices[cursor] = a; vertices[cursor + 1] = b; vertices[cursor + 2] = c;
                uv[cursor] = Vector2.zero; uv[cursor + 1] = Vector2.right; uv[cursor + 2] = new Vector2(.5f, 1f);
                for (int i = 0; i < 3; i++) { normals[cursor+i] = face; indices[cursor+i] = cursor+i; }
                cursor += 3;
            }
            // The apexes set the height from -0.66 to 0.82, which is 1.48 units, while the width
            // is 0.76; this fits the probe's elongation bounds.
            var top = new Vector3(.06f, .82f, 0); var bottom = new Vector3(-.04f, -.66f, 0);
            for (int i = 0; i < 6; i++)
            {
                int next = (i + 1) % 6;
                // Each of the six sectors adds a top facet, two band facets and a bottom facet,
                // giving 24 triangles in total.
                Add(top, ring[i], ring[next]); Add(ring[i], lower[i], lower[next]);
                Add(ring[i], lower[next], ring[next]); Add(bottom, lower[next], lower[i]);
            }
            // HideAndDontSave keeps the cached mesh out of the hierarchy and prevents it from
            // being unloaded with scenes.
            var mesh = new Mesh { name = "Rift Reward Faceted Crystal", hideFlags = HideFlags.HideAndDontSave };
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.triangles = indices;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
