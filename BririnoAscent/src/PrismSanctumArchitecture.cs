/*
 * Builds a prism temple under a new child object from six meshes: two floor-tile meshes, a bronze
 * inlay of rings, a stone arch with pillars, its bronze trim, and a crystal aperture. Geometry
 * collects quads in memory until ToMesh turns them into a Mesh. Emit gives each mesh its own
 * renderer object and updates the tile, triangle and batch counters. Every material is a clone of
 * one loaded resource. The component keeps the meshes and materials it created and destroys them
 * when it is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    /// <summary>
    /// One coherent prism temple: limestone and slate floor rings, bronze inlay,
    /// and one monumental aperture. Mobile uses fewer floor segments rather than
    /// a second visual design.
    /// </summary>
    public sealed class PrismSanctumArchitecture : MonoBehaviour
    {
        public const float FloorTop = 0.024f;
        public int TileCount { get; private set; }
        public int TriangleCount { get; private set; }
        public int BatchCount { get; private set; }
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        private readonly List<Material> ownedMaterials = new List<Material>();

        public static PrismSanctumArchitecture Build(Transform parent)
        {
            GameObject holder = new GameObject("Prism Sanctum Architecture");
            holder.transform.SetParent(parent, false);
            PrismSanctumArchitecture result = holder.AddComponent<PrismSanctumArchitecture>();
            // Create runs right after AddComponent, so the counters and child parts exist as soon
            // as Build returns.
            result.Create();
            return result;
        }

        private void Create()
        {
            Material limestone = Material("Sanctum Limestone", new Color(0.24f, 0.27f, 0.32f),
                0.03f, 0.22f);
            Material slate = Material("Sanctum Slate", new Color(0.14f, 0.18f, 0.235f), 0.025f, 0.18f);
            Material bronze = Material("Sanctum Bronze", new Color(0.46f, 0.30f, 0.12f), 0.70f, 0.48f);
            Material aperture = Material("Sanctum Aperture", new Color(0.10f, 0.48f, 0.62f), 0.22f, 0.70f, 0.5f);
            Geometry outerLimestone = new Geometry();
            Geometry outerSlate = new Geometry();
            Geometry bronzeInlay = new Geometry();
            int segments = Application.isMobilePlatform ? 24 : 32;
            float[] floorBoundaries = { 1.95f, 3.50f, 5.40f, 7.30f, 9.40f };
            // Four rings lie between the five radii; TileCount ends at 4 × segments, which is 128
            // on desktop and 96 on mobile.
            for (int ring = 0; ring < 4; ring++)
            for (int segment = 0; segment < segments; segment++)
            {
                // Odd rings are turned by half a segment, so their tile joints fall midway between
                // those of the neighbouring rings.
                float angle = ((float)segment + ring % 2 * 0.5f) * Mathf.PI * 2 / segments;
                float gap = 0.012f;
                // Tiles where (segment + ring) is a multiple of 3 use slate, so about a third of
                // the tiles are slate and the pattern shifts by one on each ring.
                Geometry target = (segment + ring) % 3 == 0 ? outerSlate : outerLimestone;
                // Each tile is inset 0.035 radially and 0.012 radians at each end, which leaves
                // visible grout gaps; it is split into 3 or 5 steps so its curved edges stay
                // round.
                target.FloorSector(floorBoundaries[ring] + 0.035f, floorBoundaries[ring + 1] - 0.035f,
                    angle + gap, angle + Mathf.PI * 2 / segments - gap, FloorTop,
                    Application.isMobilePlatform ? 3 : 5);
                TileCount++;
            }
            // Each inlay band is 0.034 wide, runs the full circle with twice the tile segment
            // count, and sits 0.003 above the tiles rather than in their plane.
            foreach (float boundary in new[] { 1.91f, 3.50f, 7.30f, 9.43f })
                bronzeInlay.FloorSector(boundary - 0.017f, boundary + 0.017f, 0,
                    Mathf.PI * 2, FloorTop + 0.003f, segments * 2);
            // Floor parts pass false, so they cast no shadows and are not registered with
            // CameraOccluder.
            Emit("Sanctum Floor Limestone", outerLimestone, limestone, false);
            Emit("Sanctum Floor Slate", outerSlate, slate, false);
            Emit("Sanctum Floor Bronze Inlay", bronzeInlay, bronze, false);

            Geometry stone = new Geometry();
            Geometry bronzeTrim = new Geometry();
            Geometry apertureCrystal = new Geometry();
            Vector3 center = new Vector3(0, 2.7f, 13.5f);
            // Twenty sectors cover angles 0 to π, which forms the upper half-ring of the arch. It
            // springs at y 2.7, and its 4.7–5.4 radius straddles the pillar x of ±5.05.
            for (int segment = 0; segment < 20; segment++)
            {
                float start = segment * Mathf.PI / 20 + 0.012f;
                float end = (segment + 1f) * Mathf.PI / 20 - 0.012f;
                stone.ArchSector(center, 4.7f, 5.4f, start, end, 1.4f);
                // The stone front face is at z 13.5 − 0.7 = 12.8. The trim is centred 0.74 back at
                // 12.76 with depth 0.06, so it spans 12.73–12.79, just in front of the stone.
                bronzeTrim.ArchSector(center + Vector3.back * 0.74f, 5.22f, 5.3f,
                    start, end, 0.06f);
            }
            foreach (int side in new[] { -1, 1 })
            {
                // The first three boxes form a pillar at x ±5.05 from y 0 to 2.7, plus a wider
                // base and cap; the arch rests on top of this pillar.
                stone.Box(new Vector3(side * 5.05f, 1.35f, 13.5f), new Vector3(1.25f, 2.7f, 1.7f));
                stone.Box(new Vector3(side * 5.05f, 0.2f, 13.5f), new Vector3(1.8f, 0.4f, 2.1f));
                stone.Box(new Vector3(side * 5.05f, 2.65f, 13.5f), new Vector3(1.65f, 0.24f, 1.9f));
                stone.Box(new Vector3(side * 7, 2.6f, 14.7f), new Vector3(1.1f, 5.2f, 1.65f));
                stone.Box(new Vector3(side * 7, 5.15f, 14.7f), new Vector3(1.6f, 0.4f, 1.95f));
                // Each trim strip is centred just in front of its pillar face. The pillar face is
                // at 13.5 − 0.85 = 12.65, and the strip spans 12.5975–12.6425; the outer strip
                // sits likewise against 13.875.
                bronzeTrim.Box(new Vector3(side * 5.05f, 1.35f, 12.62f), new Vector3(0.1f, 2.2f, 0.045f));
                bronzeTrim.Box(new Vector3(side * 7, 2.7f, 13.84f), new Vector3(0.13f, 4.2f, 0.045f));
            }
            // This box spans y 7.7–8.4 and covers the arch crown, whose outer edge is at 2.7 + 5.4
            // = 8.1.
            stone.Box(new Vector3(0, 8.05f, 13.5f), new Vector3(0.9f, 0.7f, 1.70f));
            // Thin full-circle ring around the crystal, built from 32 separated sectors in the
            // same material.
            for (int segment = 0; segment < 32; segment++)
            {
                float start = segment * Mathf.PI * 2 / 32 + 0.014f;
                float end = (segment + 1f) * Mathf.PI * 2 / 32 - 0.014f;
                apertureCrystal.ArchSector(new Vector3(0, 4.7f, 14.6f), 2.53f, 2.59f,
                    start, end, 0.08f);
            }
            apertureCrystal.Crystal(new Vector3(0, 4.7f, 14.65f), 0.65f, 1.65f);
            Emit("Sanctum Monument Stone Arch", stone, limestone, true);
            Emit("Sanctum Monument Bronze Trim", bronzeTrim, bronze, true);
            Emit("Sanctum Monument Crystal Aperture", apertureCrystal, aperture, true);
        }

        /// <summary>
        /// Clones the shared resource material once per call, so each part can be tinted on its
        /// own, and records the clone for OnDestroy.
        /// </summary>
        private Material Material(string name, Color color, float metallic,
            float smoothness, float emission = 0)
        {
            Material shared = Resources.Load<Material>("Materials/AscentMobileTint");
            Material result = new Material(shared) { name = name };
            result.SetColor("_Color", color);
            result.SetFloat("_Metallic", metallic);
            result.SetFloat("_Smoothness", smoothness);
            result.SetFloat("_RimStrength", 0.05f);
            // Surface class 3 marks emissive materials, 2 marks metallic ones (metallic above 0.5)
            // and 1 marks everything else. Emission takes precedence, so the aperture gets class
            // 3.
            result.SetFloat("_SurfaceClass", emission > 0 ? 3 : metallic > 0.5f ? 2 : 1);
            result.SetFloat("_SurfaceVariation", 0.1f);
            result.SetFloat("_SurfaceScale", 0.8f);
            result.SetFloat("_WearStrength", 0.07f);
            // Relief is zero on mobile and for emissive materials; otherwise metal gets 0.1 and
            // stone 0.24.
            result.SetFloat("_SurfaceRelief", !Application.isMobilePlatform && emission <= 0
                ? metallic > 0.5f ? 0.1f : 0.24f : 0);
            result.SetFloat("_ReliefFrequency", metallic > 0.5f ? 18 : 6);
            // With the default emission of 0 this is black, and the _EMISSION keyword is enabled
            // only for the aperture material.
            result.SetColor("_EmissionColor", color * emission);
            if (emission > 0) result.EnableKeyword("_EMISSION");
            ownedMaterials.Add(result);
            return result;
        }

        /// <summary>
        /// Each call adds one child object with its own mesh and renderer; BatchCount counts these
        /// calls, so it is 6 after Create.
        /// </summary>
        private void Emit(string name, Geometry geometry, Material material, bool occluder)
        {
            Mesh mesh = geometry.ToMesh(name);
            ownedMeshes.Add(mesh);
            TriangleCount += geometry.TriangleCount;
            GameObject part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(transform, false);
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = occluder
                ? ShadowCastingMode.On : ShadowCastingMode.Off;
            if (occluder) CameraOccluder.TryAttach(renderer, false);
            BatchCount++;
        }

        private void OnDestroy()
        {
            // The null checks skip objects that Unity has already destroyed.
            foreach (Mesh mesh in ownedMeshes) if (mesh != null) Destroy(mesh);
            foreach (Material material in ownedMaterials) if (material != null) Destroy(material);
        }

        /// <summary>
        /// Collects flat-shaded quads, giving each quad four vertices of its own with a shared
        /// normal, so faces never share vertices or smooth across edges.
        /// </summary>
        private sealed class Geometry
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<int> triangles = new List<int>();
            public int TriangleCount => triangles.Count / 3;

            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                // If the corners turn the wrong way around the given normal, swapping b and d
                // reverses them, so both triangles of every quad wind the same way relative to
                // their normal.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0) (b, d) = (d, b);
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                for (int i = 0; i < 4; i++) normals.Add(normal);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }

            public void FloorSector(float inner, float outer, float start, float end,
                float y, int steps)
            {
                for (int step = 0; step < steps; step++)
                {
                    // The angle range is split into equal steps, each one a flat quad in the XZ
                    // plane at height y.
                    float a0 = Mathf.Lerp(start, end, (float)step / steps);
                    float a1 = Mathf.Lerp(start, end, (step + 1f) / steps);
                    Quad(FloorPoint(inner, a0, y), FloorPoint(outer, a0, y),
                        FloorPoint(outer, a1, y), FloorPoint(inner, a1, y), Vector3.up);
                }
            }

            private static Vector3 FloorPoint(float radius, float angle, float y) =>
                new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);

            /// <summary>
            /// Extrudes an annular sector in the XY plane along +Z by depth, centred on center.z.
            /// It builds six quads: front and back faces, flat outer and inner faces that use the
            /// normal at the middle angle, and two end caps whose normals point away from the
            /// sector.
            /// </summary>
            public void ArchSector(Vector3 center, float inner, float outer, float start,
                float end, float depth)
            {
                Vector3 i0 = center + new Vector3(Mathf.Cos(start) * inner,
                    Mathf.Sin(start) * inner, -depth * 0.5f);
                Vector3 o0 = center + new Vector3(Mathf.Cos(start) * outer,
                    Mathf.Sin(start) * outer, -depth * 0.5f);
                Vector3 o1 = center + new Vector3(Mathf.Cos(end) * outer,
                    Mathf.Sin(end) * outer, -depth * 0.5f);
                Vector3 i1 = center + new Vector3(Mathf.Cos(end) * inner,
                    Mathf.Sin(end) * inner, -depth * 0.5f);
                Vector3 offset = Vector3.forward * depth;
                float middle = (start + end) * 0.5f;
                Vector3 outside = new Vector3(Mathf.Cos(middle), Mathf.Sin(middle), 0);
                Quad(i0, o0, o1, i1, Vector3.back);
                Quad(i0 + offset, o0 + offset, o1 + offset, i1 + offset, Vector3.forward);
                Quad(o0, o0 + offset, o1 + offset, o1, outside);
                Quad(i0, i0 + offset, i1 + offset, i1, -outside);
                Quad(i0, i0 + offset, o0 + offset, o0,
                    new Vector3(Mathf.Sin(start), -Mathf.Cos(start), 0));
                Quad(i1, i1 + offset, o1 + offset, o1,
                    new Vector3(-Mathf.Sin(end), Mathf.Cos(end), 0));
            }

            /// <summary>
            /// Each face sits half an extent along its axis normal and is spanned by the two other
            /// half-extents. This gives six quads, which is 12 triangles.
            /// </summary>
            public void Box(Vector3 center, Vector3 size)
            {
                Vector3 ex = size * 0.5f;
                for (int axis = 0; axis < 3; axis++)
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 normal = (axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward) * side;
                    Vector3 middle = center + Vector3.Scale(normal, ex);
                    Vector3 u = Vector3.Scale(axis == 0 ? Vector3.up : Vector3.right, ex);
                    Vector3 v = Vector3.Scale(axis == 2 ? Vector3.up : Vector3.forward, ex);
                    Quad(middle - u - v, middle + u - v, middle + u + v, middle - u + v, normal);
                }
            }

            /// <summary>
            /// Makes a hexagonal bipyramid. Six rim points lie on a ring of the given radius in the
            /// XZ plane, and the two tips sit at ±height.
            /// </summary>
            public void Crystal(Vector3 center, float radius, float height)
            {
                for (int segment = 0; segment < 6; segment++)
                {
                    Vector3 a = center + FloorPoint(radius, segment * Mathf.PI / 3, 0);
                    Vector3 b = center + FloorPoint(radius, (segment + 1) * Mathf.PI / 3, 0);
                    foreach (float y in new[] { -1f, 1f })
                    {
                        Vector3 top = center + Vector3.up * height * y;
                        Vector3 normal = Vector3.Cross(b - a, top - a).normalized;
                        // The cross product's direction depends on the tip, so the normal is
                        // flipped whenever it points toward the centre.
                        if (Vector3.Dot(normal, (a + b + top) / 3 - center) < 0) normal = -normal;
                        // Passing the tip twice makes each quad's second triangle zero-area;
                        // TriangleCount still counts those triangles.
                        Quad(a, b, top, top, normal);
                    }
                }
            }

            public Mesh ToMesh(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                // Passing true releases the CPU-side copy, so this mesh's data can no longer be
                // read from script.
                mesh.UploadMeshData(true);
                return mesh;
            }
        }
    }
}
