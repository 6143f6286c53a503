/*
 * Builds the crossed rune mesh on first access and then returns the same cached instance. The
 * shape is two diamond outlines, 0.88 tall and 0.60 wide, one rotated 90 degrees about the
 * vertical axis, with each edge drawn as a thin square prism. A small double pyramid sits at the
 * centre. Every triangle gets its own three vertices and a flat normal, turned to face away from a
 * given inside point. That yields 8 prisms of 12 triangles plus 8 centre triangles, so 104
 * triangles and 312 vertices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Bounded shared geometry for the route-seal energy signifier.</summary>
    internal static class SealRuneGeometry
    {
        /// <summary>
        /// Cached mesh; it stays null until Rune is first read.
        /// </summary>
        private static Mesh rune;

        internal static Mesh Rune
        {
            get
            {
                if(rune != null) return rune;
                rune = Build();
                return rune;
            }
        }

        private static Mesh Build()
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var indices = new List<int>();
            var uv = new List<Vector2>();
            for(int i = 0; i < 2; i++)
            {
                var rotation = Quaternion.Euler(0f, i * 90f, 0f);
                // Diamond corners in the XY plane, 0.44 up and down and 0.30 left and right; the i
                // = 1 rotation moves the copy into the ZY plane.
                var square = new[]
                {
                    Vector3.up * 0.44f,
                    Vector3.right * 0.30f,
                    Vector3.down * 0.44f,
                    Vector3.left * 0.30f
                };
                for(int cornerIndex = 0; cornerIndex < square.Length; cornerIndex++)
                {
                    // Each corner links to the next, wrapping from the last corner back to the
                    // first, which gives four edge prisms per diamond.
                    AddRectangularPrism(rotation * square[cornerIndex], rotation * square[(cornerIndex + 1) % square.Length], ref vertices, ref uv, ref normals, ref indices);
                }
            }

            // Four points 0.09 from the centre in the horizontal plane. Each neighbouring pair
            // plus an apex 0.19 above or below forms one triangle, eight in all, oriented outward
            // from the origin. The lower call passes the pair in reverse order, but AddTriangle
            // reorients either way.
            var throat = new[] { Vector3.right * 0.09f, Vector3.forward * 0.09f, Vector3.left * 0.09f, Vector3.back * 0.09f };
            for(int i = 0; i < throat.Length; i++)
            {
                AddTriangle(Vector3.up * 0.19f, throat[i], throat[(i + 1) % throat.Length], Vector3.zero, ref vertices, ref uv, ref normals, ref indices);
                AddTriangle(Vector3.down * 0.19f, throat[(i + 1) % throat.Length], throat[i], Vector3.zero, ref vertices, ref uv, ref normals, ref indices);
            }

            var mesh = new Mesh
            {
                name = "Rift Seal Crossed Rune",
                hideFlags = HideFlags.HideAndDontSave
            };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a prism with a 0.054 by 0.054 square cross-section from a to b, where width and
        /// depth each extend 0.027 from the axis. Width is horizontal and perpendicular to the
        /// edge, and depth is perpendicular to both. All edges here are diagonal, so the cross
        /// product with up is never zero. Points 0 to 3 sit at a and points 4 to 7 at b. The six
        /// quads are the two end caps and the four sides, each oriented away from the centre.
        /// </summary>
        private static void AddRectangularPrism(Vector3 a, Vector3 b, ref List<Vector3> vertices, ref List<Vector2> uv, ref List<Vector3> normals, ref List<int> indices)
        {
            var center = (a + b) * 0.5f;
            Vector3 direction = (b - a).normalized;
            var width = Vector3.Cross(direction, Vector3.up).normalized * 0.027f;
            var depth = Vector3.Cross(width.normalized, direction) * 0.027f;
            var midpoint = (b - a) * 0.5f;
            var points = new[] { center - width - depth - midpoint, center + width - depth - midpoint, center + width + depth - midpoint, center - width + depth - midpoint, center - width - depth + midpoint, center + width - depth + midpoint, center + width + depth + midpoint, center - width + depth + midpoint };
            AddQuad(0, 1, 2, 3, points, center, ref vertices, ref uv, ref normals, ref indices);
            AddQuad(4, 5, 6, 7, points, center, ref vertices, ref uv, ref normals, ref indices);
            AddQuad(0, 1, 5, 4, points, center, ref vertices, ref uv, ref normals, ref indices);
            AddQuad(1, 2, 6, 5, points, center, ref vertices, ref uv, ref normals, ref indices);
            AddQuad(2, 3, 7, 6, points, center, ref vertices, ref uv, ref normals, ref indices);
            AddQuad(3, 0, 4, 7, points, center, ref vertices, ref uv, ref normals, ref indices);
        }

        private static void AddQuad(int a, int b, int c, int d, Vector3[] points, Vector3 inside, ref List<Vector3> vertices, ref List<Vector2> uv, ref List<Vector3> normals, ref List<int> indices)
        {
            AddTriangle(points[a], points[b], points[c], inside, ref vertices, ref uv, ref normals, ref indices);
            AddTriangle(points[a], points[c], points[d], inside, ref vertices, ref uv, ref normals, ref indices);
        }

        private static void AddTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 inside, ref List<Vector3> vertices, ref List<Vector2> uv, ref List<Vector3> normals, ref List<int> indices)
        {
            // If the face normal points toward inside, swapping b and c reverses both the winding
            // and the normal, so the face looks outward. Example: a throat triangle whose centroid
            // is above the origin and whose normal points down gets flipped to point up and out.
            var normal = Vector3.Cross(b - a, c - a);
            if(Vector3.Dot(normal, ((a + b + c) / 3f) - inside) < 0f)
            {
                var swap = c;
                c = b;
                b = swap;
                normal = -normal;
            }
            normal.Normalize();
            int start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            // UVs are the same fixed corner set for every triangle.
            uv.Add(Vector2.zero);
            uv.Add(Vector2.right);
            uv.Add(Vector2.up);
            for(int i = 0; i < 3; i++)
            {
                normals.Add(normal);
                indices.Add(start + i);
            }
        }
    }
}
