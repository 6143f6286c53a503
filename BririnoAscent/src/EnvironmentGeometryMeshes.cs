/*
 * Builds procedural meshes for environment props: a thirteen-stone arch, a profiled column, a
 * faceted floating rock, ring-shaped paving and a beveled unit cube. Each public property builds
 * its mesh on first access, stores it in a static field and then returns that same instance, so
 * all callers share one Mesh. The arch, column and crag add quads through AddFacingQuad and pass
 * the lists to Finish, which lets Unity compute the normals. The beveled box instead writes an
 * explicit normal for every vertex through AddOutward and AddOutwardFace. The lazy caches have no
 * locking.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class EnvironmentGeometryMeshes
    {
        /// <summary>
        /// There are two cached boxes, one per bevel size, because BeveledBox chooses between them
        /// on every access; a variant that is never requested stays null.
        /// </summary>
        private static Mesh desktopBeveledBox;
        private static Mesh mobileBeveledBox;
        private static Mesh templePaving;
        private static Mesh masonryArch;
        private static Mesh templeColumn;
        private static Mesh floatingCrag;

        /// <summary>
        /// The ?? test checks the C# reference and not Unity's destroyed state, so a shared mesh
        /// destroyed with Object.Destroy is not rebuilt; callers must not destroy these meshes.
        /// </summary>
        public static Mesh MasonryArch => masonryArch ?? (masonryArch = BuildMasonryArch());
        public static Mesh TempleColumn => templeColumn ?? (templeColumn = BuildColumn());
        public static Mesh FloatingCrag => floatingCrag ?? (floatingCrag = BuildCrag());

        /// <summary>
        /// Thirteen voussoirs span a half circle from angle 0 to π in the XY plane, with inner
        /// radius 1 and outer radius 1.25. They are extruded 0.56 along Z starting at z = -0.28, so
        /// the arch is centred on z = 0. Each stone gets six separate quads, which gives 13 × 6 × 4
        /// = 312 vertices.
        /// </summary>
        private static Mesh BuildMasonryArch()
        {
            var v = new List<Vector3>(); var t = new List<int>();
            for (var i = 0; i < 13; i++)
            {
                // Trimming 0.006 rad off both ends of each π/13 slice leaves a 0.012 rad joint
                // between neighbouring stones. For example, stone 0 spans from 0.006 to about
                // 0.2357.
                var a0 = i * Mathf.PI / 13f + 0.006f;
                var a1 = (i + 1) * Mathf.PI / 13f - 0.006f;
                var p0 = Ring(1f, a0, -0.28f);
                var p1 = Ring(1f, a1, -0.28f);
                var q0 = Ring(1.25f, a0, -0.28f);
                var q1 = Ring(1.25f, a1, -0.28f);
                var depth = Vector3.forward * 0.56f;
                AddFacingQuad(v, t, p0, p1, q1, q0, Vector3.back);
                AddFacingQuad(v, t, p0 + depth, p1 + depth, q1 + depth, q0 + depth, Vector3.forward);
                // The outward hint is the radial direction at the stone's middle angle; the inner
                // face uses its negation.
                var outward = new Vector3(Mathf.Cos((a0 + a1) * .5f), Mathf.Sin((a0 + a1) * .5f), 0f);
                AddFacingQuad(v, t, q0, q1, q1 + depth, q0 + depth, outward);
                AddFacingQuad(v, t, p0, p1, p1 + depth, p0 + depth, -outward);
                // For the joint faces, (sin a0, -cos a0) is the tangent pointing toward smaller
                // angles and (-sin a1, cos a1) points toward larger ones, so each end face is
                // oriented away from its own stone.
                AddFacingQuad(v, t, p0, q0, q0 + depth, p0 + depth, new Vector3(Mathf.Sin(a0), -Mathf.Cos(a0), 0f));
                AddFacingQuad(v, t, p1, q1, q1 + depth, p1 + depth, new Vector3(-Mathf.Sin(a1), Mathf.Cos(a1), 0f));
            }
            return Finish("Ascent Thirteen Stone Arch", v, t);
        }

        /// <summary>
        /// Turns a radius profile around the Y axis: eight rings at the listed heights, joined by
        /// seven bands of sixteen quads. The plinth has radius 0.5, the shaft tapers from 0.34 to
        /// 0.29 and the capital flares to 0.48. Only the side surface is built, with no top or
        /// bottom disc, and height runs from 0 to 1.
        /// </summary>
        private static Mesh BuildColumn()
        {
            var v = new List<Vector3>(); var t = new List<int>();
            // height and radius must have the same length, since Column indexes both with one
            // level and the loop also reads level + 1.
            var height = new[] { 0f, .06f, .12f, .18f, .82f, .88f, .94f, 1f };
            var radius = new[] { .50f, .50f, .39f, .34f, .29f, .38f, .48f, .48f };
            for (var level = 0; level < height.Length - 1; level++)
                for (var i = 0; i < 16; i++)
                {
                    var a0 = i * Mathf.PI * 2f / 16f;
                    var a1 = (i + 1) * Mathf.PI * 2f / 16f;
                    AddFacingQuad(v, t, Column(level, a0, radius, height), Column(level, a1, radius, height),
                        Column(level + 1, a1, radius, height), Column(level + 1, a0, radius, height),
                        new Vector3(Mathf.Cos((a0 + a1) * .5f), 0f, Mathf.Sin((a0 + a1) * .5f)));
                }
            return Finish("Ascent Profiled Stone Column", v, t);
        }

        /// <summary>
        /// Builds eleven irregular slices around the Y axis. Each slice has a top triangle fanned
        /// from the origin, two side quads that step down through tiers at y = 0, -0.32 and -1, and
        /// a bottom triangle. RockPoint wraps index 11 back to 0, which closes the ring.
        /// </summary>
        private static Mesh BuildCrag()
        {
            var v = new List<Vector3>(); var t = new List<int>();
            for (var i = 0; i < 11; i++)
            {
                var upperA = RockPoint(i, 0);
                var upperB = RockPoint(i + 1, 0);
                // Despite its name, color is the index of the first vertex of the top triangle.
                // That triangle's winding comes from its vertex order and is not checked against a
                // hint.
                var color = v.Count;
                v.Add(Vector3.zero); v.Add(upperB); v.Add(upperA);
                t.Add(color); t.Add(color + 1); t.Add(color + 2);
                for (var tier = 0; tier < 2; tier++)
                    AddFacingQuad(v, t, RockPoint(i, tier), RockPoint(i + 1, tier), RockPoint(i + 1, tier + 1), RockPoint(i, tier + 1), (upperA + upperB).normalized);
                var baseColor = v.Count;
                // Vector3.down lies at the same y = -1 as tier 2, so these triangles cap the small
                // tip ring flat, meeting at its centre.
                v.Add(RockPoint(i, 2)); v.Add(RockPoint(i + 1, 2)); v.Add(Vector3.down);
                t.Add(baseColor); t.Add(baseColor + 1); t.Add(baseColor + 2);
            }
            return Finish("Ascent Faceted Floating Crag", v, t);
        }

        /// <summary>
        /// Appends a quad as four new vertices and two triangles, (a,b,c) and (a,c,d). normal is
        /// only a hint for orientation: when the cross product of the first triangle's edges points
        /// away from it, b and d are swapped. That reverses the winding of both triangles but keeps
        /// the same outline. The hint itself is not stored. Because no vertices are shared between
        /// quads, each quad is shaded flat.
        /// </summary>
        private static void AddFacingQuad(List<Vector3> vertices, List<int> triangles,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f) { (b, d) = (d, b); }
            var start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }

        /// <summary>
        /// The mesh uses submesh 0 and Unity's recalculated normals; since vertices are not shared,
        /// these come out per face.
        /// </summary>
        private static Mesh Finish(string name, List<Vector3> vertices, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh TemplePaving => templePaving ?? (templePaving = BuildTemplePaving());

        /// <summary>
        /// Builds five concentric rings of paving stones lying flat at y = 0.024. Ring r has inner
        /// radius 1.90 + 1.48r and width 1.44, so neighbouring rings leave a 0.04 gap. For example,
        /// ring 0 spans 1.90 to 3.34 and ring 4 spans 7.82 to 9.26. The number of stones grows by
        /// eight per ring, from 16 to 48, which gives 160 stones and 2560 vertices.
        /// </summary>
        private static Mesh BuildTemplePaving()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Five masonry rings, each subdivided around the circle.
            for (var ring = 0; ring < 5; ring++)
            {
                var inner = 1.90f + ring * 1.48f;
                var outer = inner + 1.44f;
                var segments = 16 + ring * 8;
                var angleStep = Mathf.PI * 2f / segments;
                for (var i = 0; i < segments; i++)
                {
                    // ring % 2 * .5f evaluates as (ring % 2) * 0.5, so odd rings shift by half a
                    // stone and the joints are staggered. The .003 and -.006 trims leave a 0.006
                    // rad gap between stones.
                    var a0 = (i + ring % 2 * .5f) * angleStep + .003f;
                    var a1 = a0 + angleStep - .006f;
                    // Each stone is split into four sub-quads along the angle, so its edges follow
                    // the arc instead of one straight chord.
                    for (var b = 0; b < 4; b++)
                    {
                        var u0 = Mathf.Lerp(a0, a1, b / 4f);
                        var u1 = Mathf.Lerp(a0, a1, (b + 1) / 4f);
                        var p = vertices.Count;
                        vertices.Add(TempleRing(inner, u0));
                        vertices.Add(TempleRing(inner, u1));
                        vertices.Add(TempleRing(outer, u1));
                        vertices.Add(TempleRing(outer, u0));
                        // Here the winding comes from the vertex order rather than a normal hint;
                        // normals are recalculated below.
                        triangles.Add(p); triangles.Add(p + 1); triangles.Add(p + 2);
                        triangles.Add(p); triangles.Add(p + 2); triangles.Add(p + 3);
                    }
                }
            }
            var mesh = new Mesh { name = "Ascent Temple Concentric Paving" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Application.isMobilePlatform is read on every access. Each platform variant is built
        /// once into its own field, with a bevel of 0.055 on mobile and 0.085 otherwise.
        /// </summary>
        public static Mesh BeveledBox => Application.isMobilePlatform
            ? (mobileBeveledBox ?? (mobileBeveledBox = BuildBeveledBox(0.055f, "Ascent Beveled Box Mobile")))
            : (desktopBeveledBox ?? (desktopBeveledBox = BuildBeveledBox(0.085f, "Ascent Beveled Box Desktop")));

        /// <summary>
        /// Builds a unit cube centred on the origin with every edge and corner cut away: 6 face
        /// quads, 12 edge quads and 8 corner triangles, for 96 vertices and 132 indices. Each face
        /// owns its vertices and carries its own explicit normal, which gives hard edges without
        /// RecalculateNormals. Each corner triangle joins the ends of the three bevel strips that
        /// meet there and faces along the cube diagonal.
        /// </summary>
        private static Mesh BuildBeveledBox(float bevel, string meshName)
        {
            var vertices = new List<Vector3>(132);
            var normals = new List<Vector3>(132);
            var triangles = new List<int>(198);
            // The bevel is clamped to the range 0.01–0.20, and innerExtent is where the flat faces
            // stop. For example, 0.5 - 0.085 = 0.415 on desktop.
            var innerExtent = 0.5f - Mathf.Clamp(bevel, 0.01f, 0.20f);

            // Main faces. Each clipped edge remains present through its adjacent bevel faces.
            for (var axis = 0; axis < 3; axis++)
                for (var side = -1; side <= 1; side += 2)
                {
                    // x and y are the other two axes, taken in cyclic order, so each face square
                    // covers ±innerExtent on them in the plane at side * 0.5.
                    var x = (axis + 1) % 3; var y = (axis + 2) % 3;
                    var normal = Axis(axis, side);
                    AddOutward(
                        Point(axis, side * 0.5f, x, -innerExtent, y, -innerExtent),
                        Point(axis, side * 0.5f, x, innerExtent, y, -innerExtent),
                        Point(axis, side * 0.5f, x, innerExtent, y, innerExtent),
                        Point(axis, side * 0.5f, x, -innerExtent, y, innerExtent),
                        normal, ref vertices, ref normals, ref triangles);
                }

            // Twelve hard 45-degree edge bevels.
            for (var intersectionAxis = 0; intersectionAxis < 3; intersectionAxis++)
                for (var otherAxis = intersectionAxis + 1; otherAxis < 3; otherAxis++)
                    for (var intersectionSide = -1; intersectionSide <= 1; intersectionSide += 2)
                        for (var otherSide = -1; otherSide <= 1; otherSide += 2)
                        {
                            // 3 - i - o gives the remaining axis because the three axis indices
                            // sum to 3. For axes 0 and 1 on their positive sides, the strip runs
                            // from (0.5, 0.415, z) to (0.415, 0.5, z) for z within ±0.415, with a
                            // 45° normal.
                            var third = 3 - intersectionAxis - otherAxis;
                            var normal = (Axis(intersectionAxis, intersectionSide) + Axis(otherAxis, otherSide)).normalized;
                            AddOutward(
                                Point(intersectionAxis, intersectionSide * 0.5f, otherAxis, otherSide * innerExtent, third, -innerExtent),
                                Point(intersectionAxis, intersectionSide * innerExtent, otherAxis, otherSide * 0.5f, third, -innerExtent),
                                Point(intersectionAxis, intersectionSide * innerExtent, otherAxis, otherSide * 0.5f, third, innerExtent),
                                Point(intersectionAxis, intersectionSide * 0.5f, otherAxis, otherSide * innerExtent, third, innerExtent),
                                normal, ref vertices, ref normals, ref triangles);
                        }

            // Eight equal corner-chamfer triangles.
            for (var sx = -1; sx <= 1; sx += 2)
                for (var sy = -1; sy <= 1; sy += 2)
                    for (var sz = -1; sz <= 1; sz += 2)
                        AddOutwardFace(
                            new Vector3(sx * .5f, sy * innerExtent, sz * innerExtent),
                            new Vector3(sx * innerExtent, sy * .5f, sz * innerExtent),
                            new Vector3(sx * innerExtent, sy * innerExtent, sz * .5f),
                            new Vector3(sx, sy, sz).normalized, ref vertices, ref normals, ref triangles);

            var mesh = new Mesh { name = meshName };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // UploadMeshData(true) sends the data to the GPU and releases the CPU copy. After that
            // the mesh is no longer readable, so scripts cannot read or edit its vertices.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Returns a vector with value on the given axis; any axis other than 0 or 1 is treated as
        /// Z.
        /// </summary>
        private static Vector3 Axis(int axis, float value)
        {
            return axis == 0 ? new Vector3(value, 0f, 0f) : axis == 1 ? new Vector3(0f, value, 0f) : new Vector3(0f, 0f, value);
        }

        /// <summary>
        /// Sums three axis components. The three axes must differ; otherwise one coordinate stays
        /// zero while another is added twice.
        /// </summary>
        private static Vector3 Point(int axisA, float valueA, int axisB, float valueB, int axisC, float valueC)
        {
            return Axis(axisA, valueA) + Axis(axisB, valueB) + Axis(axisC, valueC);
        }

        private static Vector3 Ring(float radius, float angle, float z) =>
            new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, z);
        private static Vector3 Column(int level, float angle, float[] radius, float[] height) =>
            new Vector3(Mathf.Cos(angle) * radius[level], height[level], Mathf.Sin(angle) * radius[level]);
        /// <summary>
        /// Gives a rim point for the crag at angle index·2π/11. The radius is 0.5, 0.42 or 0.08 by
        /// tier, and any tier above 1 uses the tip values. It is then scaled by 1 +
        /// 0.13·sin(index·4.7), so the outline is irregular but the same for the same index. The
        /// index is wrapped first, so index 11 matches index 0.
        /// </summary>
        private static Vector3 RockPoint(int index, int tier)
        {
            const int stones = 11;
            index %= stones;
            var angle = index * Mathf.PI * 2f / stones;
            var radius = tier == 0 ? .5f : tier == 1 ? .42f : .08f;
            radius *= 1f + Mathf.Sin(index * 4.7f) * .13f;
            return new Vector3(Mathf.Cos(angle) * radius, tier == 0 ? 0f : tier == 1 ? -.32f : -1f, Mathf.Sin(angle) * radius);
        }
        /// <summary>
        /// Paving points sit at y = 0.024, just above the y = 0 plane.
        /// </summary>
        private static Vector3 TempleRing(float radius, float angle) =>
            new Vector3(Mathf.Cos(angle) * radius, .024f, Mathf.Sin(angle) * radius);

        /// <summary>
        /// Uses the same winding rule as AddFacingQuad but also appends the normal once per vertex,
        /// so the normals list stays in step with the vertices list.
        /// </summary>
        private static void AddOutward(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector3 normal, ref List<Vector3> vertices, ref List<Vector3> normals, ref List<int> triangles)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f) (b, d) = (d, b);
            var start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            for (var i = 0; i < 4; i++) normals.Add(normal);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }

        /// <summary>
        /// Triangle version of the same rule: swapping b and c reverses the winding when the edge
        /// cross product points against normal.
        /// </summary>
        private static void AddOutwardFace(Vector3 a, Vector3 b, Vector3 c, Vector3 normal,
            ref List<Vector3> vertices, ref List<Vector3> normals, ref List<int> triangles)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f) (b, c) = (c, b);
            var start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c);
            normals.Add(normal); normals.Add(normal); normals.Add(normal);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        }
    }
}
