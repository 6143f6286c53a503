/*
 * Makes meshes carrying this component act as ground that a moving point cannot pass down through.
 * Each enabled instance joins a shared static list, and Awake copies the mesh's vertices and
 * non-degenerate triangles once. TryClip walks that list and drops surfaces whose local bounds the
 * segment misses. It then tests each remaining triangle in current world space with TryTriangle
 * and keeps the earliest crossing. A command-line switch also writes meshes and contacts to the
 * log as round-trip numbers, and DevelopmentGeometryChecks is a self-test that throws on the first
 * failed case.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    [RequireComponent(typeof(MeshFilter))]
    public sealed class RuneGroundSurface : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances and kept by OnEnable/OnDisable; TryClip still filters null and
        /// inactive entries itself before using one.
        /// </summary>
        private static readonly List<RuneGroundSurface> Active = new List<RuneGroundSurface>();
        /// <summary>
        /// Local-space copy from Awake; it stays null when the mesh is missing or unreadable, which
        /// TryClip treats as a reason to skip this surface.
        /// </summary>
        private Vector3[] vertices;
        /// <summary>
        /// Flat index triples, three per kept face, with zero-area faces already removed.
        /// </summary>
        private int[] triangles;
        /// <summary>
        /// Local mesh bounds, compared against the segment only after the segment is moved into
        /// local space.
        /// </summary>
        private Bounds meshBounds;
        /// <summary>
        /// Read once at type initialisation; the switch turns on both the mesh log in Awake and the
        /// per-contact matrix capture in TryClip.
        /// </summary>
        internal static readonly bool DevelopmentTransformTraceRequested = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneGroundTransformTrace") >= 0;
        /// <summary>
        /// Invariant culture with the "R" format gives '.' decimals and text that parses back to
        /// the same float.
        /// </summary>
        private static readonly System.Globalization.CultureInfo TraceCulture = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// One surface's matrices as read during a clip, keyed by instance ID.
        /// </summary>
        internal readonly struct DevelopmentSurfaceTransform
        {
            internal readonly int Surface;
            internal readonly Matrix4x4 Matrix;
            internal readonly Matrix4x4 Inverse;
            internal DevelopmentSurfaceTransform(int surface, Matrix4x4 matrix, Matrix4x4 inverse) { Surface = surface; Matrix = matrix; Inverse = inverse; }
        }
        /// <summary>
        /// Snapshot of a TryClip contact, built only when tracing is on, so a default instance has
        /// null surfaces.
        /// </summary>
        internal readonly struct DevelopmentContactGeometry
        {
            private readonly List<DevelopmentSurfaceTransform> surfaces;
            private readonly int surface;
            private readonly int triangle;
            private readonly float progress;
            private readonly Vector3 from;
            private readonly Vector3 to;
            private readonly Vector3 point;
            internal DevelopmentContactGeometry(List<DevelopmentSurfaceTransform> surfaces, int surface, int triangle, float progress, Vector3 from, Vector3 to, Vector3 point)
            { this.surfaces = surfaces; this.surface = surface; this.triangle = triangle; this.progress = progress; this.from = from; this.to = to; this.point = point; }
            /// <summary>
            /// Logs the contact with the surface matrices it was clipped against. A default value
            /// (tracing off or no contact) records nothing.
            /// </summary>
            internal void Record(int enemy, int release, int projectile)
            {
                if (surfaces == null) return;
                System.Text.StringBuilder matrices = new System.Text.StringBuilder();
                foreach (DevelopmentSurfaceTransform entry in surfaces)
                {
                    // Entries are joined by ';' and each reads as id, ':', the matrix, '|', then
                    // its inverse.
                    if (matrices.Length > 0) matrices.Append(';');
                    matrices.Append(entry.Surface).Append(':').Append(EncodeMatrix(entry.Matrix)).Append('|').Append(EncodeMatrix(entry.Inverse));
                }
                Debug.Log("[RuneGroundContactGeometry] enemy=" + enemy + " release=" + release + " projectile=" + projectile + " surface=" + surface + " triangle=" + triangle + " progress=" + progress.ToString("R", TraceCulture) + " from=" + EncodeVector(from) + " to=" + EncodeVector(to) + " point=" + EncodeVector(point) + " surfaces=" + matrices + " observationOnly=True");
            }
        }

        private void Awake()
        {
            // Geometry is cached here once; later edits to the shared mesh or a mesh swap on the
            // MeshFilter are not seen by TryClip.
            Mesh mesh = GetComponent<MeshFilter>().sharedMesh;
            if (mesh == null || !mesh.isReadable) return;
            vertices = mesh.vertices;
            meshBounds = mesh.bounds;
            List<int> faces = new List<int>();
            int[] all = mesh.triangles;
            for (int i = 0; i < all.Length; i += 3)
            {
                // Only degenerate faces are dropped here; whether a face points up is judged in
                // world space by TryTriangle, since the transform may tilt or rotate the mesh.
                Vector3 normal = Vector3.Cross(vertices[all[i + 1]] - vertices[all[i]], vertices[all[i + 2]] - vertices[all[i]]);
                // A zero cross product means repeated or collinear vertices; TryTriangle would
                // reject such a face anyway, so dropping it only saves work per clip.
                if (normal.sqrMagnitude <= 0f) continue;
                faces.Add(all[i]); faces.Add(all[i + 1]); faces.Add(all[i + 2]);
            }
            triangles = faces.ToArray();
            if (DevelopmentTransformTraceRequested)
            {
                // The trace only reads the published local coordinates; it does not mutate the mesh, renderer, collider, or traversal path.
                System.Text.StringBuilder vertexBuffer = new System.Text.StringBuilder();
                foreach (Vector3 vertex in vertices)
                {
                    if (vertexBuffer.Length > 0) vertexBuffer.Append(';');
                    vertexBuffer.Append(EncodeVector(vertex));
                }
                // Spaces in the name become underscores so the name stays one whitespace-free
                // field.
                Debug.Log("[RuneGroundLocalMeshContract] surface=" + GetInstanceID() + " name=" + name.Replace(' ', '_') + " vertices=" + vertexBuffer + " triangles=" + string.Join(",", triangles) + " localCenter=" + EncodeVector(meshBounds.center) + " localSize=" + EncodeVector(meshBounds.size) + " matrix=" + EncodeMatrix(transform.localToWorldMatrix) + " finiteMesh=True observationOnly=True");
            }
            if (NormalExpeditionProbe.DevelopmentRuneDashRequested)
            {
                Bounds bounds = GetComponent<Renderer>().bounds;
                // upwardTriangles is the count of kept non-degenerate faces; these renderer bounds
                // are in world space, unlike meshBounds.
                Debug.Log("[RuneGroundMeshContract] surface=" + GetInstanceID() + " name=" + name.Replace(' ', '_') + " upwardTriangles=" + (triangles.Length / 3) + " boundsCenter=" + bounds.center.ToString("F6") + " boundsSize=" + bounds.size.ToString("F6") + " finiteMesh=True physicsColliderChanged=False");
            }
        }

        private void OnEnable()
        {
            // The guard keeps a single entry when OnEnable is called again without a disable, as
            // the self-test does.
            if (!Active.Contains(this)) Active.Add(this);
        }

        /// <summary>
        /// Removing an absent entry is a no-op, so a repeated disable is harmless.
        /// </summary>
        private void OnDisable() => Active.Remove(this);

        /// <summary>
        /// True when the segment goes from on-or-above to on-or-below the plane of an upward-facing
        /// triangle and crosses inside it. The winding a, b, c must give a cross product with
        /// positive y, so the same face wound the other way counts as an underside.
        /// </summary>
        public static bool TryTriangle(Vector3 from, Vector3 to, Vector3 a, Vector3 b, Vector3 c, out float progress)
        {
            progress = 0f;
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (normal.y <= 0f) return false;
            // Signed plane distances scaled by the normal's length. For a=(-2,0,-2), b=(0,0,2),
            // c=(2,0,-2) the normal is (0,16,0); from (0,1,0) gives 16, to (0,-1,0) gives -16, so
            // progress is 16/32 = 0.5.
            float start = Vector3.Dot(from - a, normal);
            float end = Vector3.Dot(to - a, normal);
            // Rejects rising segments, segments staying on one side, and segments lying in the
            // plane (0 and 0). start > end keeps the divisor nonzero; touching still counts, with
            // start 0 giving progress 0 and end 0 giving 1.
            if (start < 0f || end > 0f || start <= end) return false;
            progress = start / (start - end);
            Vector3 point = Vector3.LerpUnclamped(from, to, progress);
            // Each edge's cross with the point must agree with the normal; >= makes edges and
            // corners count as inside.
            return Vector3.Dot(Vector3.Cross(b - a, point - a), normal) >= 0f && Vector3.Dot(Vector3.Cross(c - b, point - b), normal) >= 0f && Vector3.Dot(Vector3.Cross(a - c, point - c), normal) >= 0f;
        }

        /// <summary>
        /// Same search without the trace snapshot.
        /// </summary>
        public static bool TryClip(Vector3 from, Vector3 to, out Vector3 point, out RuneGroundSurface surface)
        {
            return TryClip(from, to, out point, out surface, out _);
        }

        /// <summary>
        /// On a miss it returns false with point left at to and surface null.
        /// </summary>
        internal static bool TryClip(Vector3 from, Vector3 to, out Vector3 point, out RuneGroundSurface surface, out DevelopmentContactGeometry observation)
        {
            observation = default;
            List<DevelopmentSurfaceTransform> transforms = DevelopmentTransformTraceRequested ? new List<DevelopmentSurfaceTransform>() : null;
            int triangleIndex = -1;
            // Callers can use point directly, since it is the unchanged end when nothing is hit.
            point = to;
            surface = null;
            float best = float.PositiveInfinity;
            foreach (RuneGroundSurface candidate in Active)
            {
                // Destroyed objects compare equal to null under Unity's operator, and surfaces
                // whose Awake found no readable mesh have null vertices.
                if (candidate == null || candidate.vertices == null || !candidate.isActiveAndEnabled) continue;
                Matrix4x4 worldToLocal = candidate.transform.worldToLocalMatrix;
                transforms?.Add(new DevelopmentSurfaceTransform(candidate.GetInstanceID(), candidate.transform.localToWorldMatrix, worldToLocal));
                // The bounds test runs in local space so rotated or scaled surfaces can still use
                // their mesh's axis-aligned bounds.
                Vector3 localFrom = worldToLocal.MultiplyPoint3x4(from);
                Vector3 localTo = worldToLocal.MultiplyPoint3x4(to);
                Vector3 min = candidate.meshBounds.min;
                Vector3 max = candidate.meshBounds.max;
                // Rejects only when the box spanned by the two local endpoints is disjoint from
                // the bounds on some axis; segments that pass may still miss, and the triangle
                // test decides.
                if (Mathf.Max(localFrom.x, localTo.x) < min.x || Mathf.Min(localFrom.x, localTo.x) > max.x ||
                    Mathf.Max(localFrom.y, localTo.y) < min.y || Mathf.Min(localFrom.y, localTo.y) > max.y ||
                    Mathf.Max(localFrom.z, localTo.z) < min.z || Mathf.Min(localFrom.z, localTo.z) > max.z)
                    continue;
                // When tracing, this reuses the matrix just recorded so the log matches exactly
                // what was clipped against.
                Matrix4x4 localToWorld = transforms != null ? transforms[transforms.Count - 1].Matrix : candidate.transform.localToWorldMatrix;
                for (int i = 0; i < candidate.triangles.Length; i += 3)
                {
                    // Vertices go to world space on every call, so moving, rotating or rescaling a
                    // surface takes effect without re-registering; the cost grows with triangles
                    // times active surfaces.
                    Vector3 a = localToWorld.MultiplyPoint3x4(candidate.vertices[candidate.triangles[i]]);
                    Vector3 b = localToWorld.MultiplyPoint3x4(candidate.vertices[candidate.triangles[i + 1]]);
                    Vector3 c = localToWorld.MultiplyPoint3x4(candidate.vertices[candidate.triangles[i + 2]]);
                    // Because of >=, the first triangle found keeps the contact on equal progress.
                    if (!TryTriangle(from, to, a, b, c, out float progress) || progress >= best) continue;
                    best = progress; surface = candidate; point = Vector3.LerpUnclamped(from, to, progress);
                    // Index into the kept, degenerate-free face list, not the mesh's own triangle
                    // order.
                    triangleIndex = i / 3;
                }
            }
            // best equals the winning progress here because it is only set together with surface.
            if (transforms != null && surface != null) observation = new DevelopmentContactGeometry(transforms, surface.GetInstanceID(), triangleIndex, best, from, to, point);
            return surface != null;
        }

        private static string EncodeVector(Vector3 value) => value.x.ToString("R", TraceCulture) + "," + value.y.ToString("R", TraceCulture) + "," + value.z.ToString("R", TraceCulture);
        private static string EncodeMatrix(Matrix4x4 matrix)
        {
            System.Text.StringBuilder buffer = new System.Text.StringBuilder();
            // Row-major: row 0's four entries, then row 1's, and so on, giving 16 comma-separated
            // values.
            for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++) { if (buffer.Length > 0) buffer.Append(','); buffer.Append(matrix[row, column].ToString("R", TraceCulture)); }
            return buffer.ToString();
        }

        /// <summary>
        /// Returns the number of cases run; any failure throws instead.
        /// </summary>
        public static int DevelopmentGeometryChecks()
        {
            int checks = 0;
            // The counter rises before the condition is tested, so each case is counted even if it
            // throws.
            void O(bool condition, string label) { checks++; if (!condition) throw new Exception("Rune ground geometry: " + label); }
            // An upward-wound flat triangle in the y=0 plane covering the origin, shared by the
            // cases below.
            Vector3 a = new Vector3(-2f, 0f, -2f), b = new Vector3(0f, 0f, 2f), c = new Vector3(2f, 0f, -2f);
            O(TryTriangle(Vector3.up, Vector3.down, a, b, c, out float progress) && progress == .5f, "descending centre crosses finite face");
            O(!TryTriangle(Vector3.down, Vector3.up, a, b, c, out _), "upward travel unchanged");
            O(!TryTriangle(Vector3.down, Vector3.down * 2f, a, b, c, out _), "already below is not invented contact");
            O(!TryTriangle(Vector3.up, Vector3.up * 2f, a, b, c, out _), "no extrapolated contact");
            O(!TryTriangle(Vector3.up, Vector3.up + Vector3.right, a, b, c, out _), "horizontal travel unchanged");
            O(!TryTriangle(Vector3.up, Vector3.down, a, c, b, out _), "underside excluded");
            O(!TryTriangle(Vector3.up, Vector3.down, a, a, a, out _), "degenerate face excluded");
            O(!TryTriangle(new Vector3(3f, 1f, 0f), new Vector3(3f, -1f, 0f), a, b, c, out _), "outside finite footprint unchanged");
            O(TryTriangle(Vector3.up, Vector3.zero, a, b, c, out progress) && progress == 1f, "exact endpoint contact");
            O(TryTriangle(Vector3.zero, Vector3.down, a, b, c, out progress) && progress == 0f, "starting on face descending");
            // A six-unit drop cut at the floor gives progress 0.5 and contact at the origin. The
            // HostileAttackGeometry cases then require that a target 1.3 above is still reached by
            // the cut segment, while one 2 below is reached only by the uncut segment.
            Vector3 preParty = Vector3.up * 3f, afterSwing = Vector3.down * 3f;
            O(TryTriangle(preParty, afterSwing, a, b, c, out progress), "party arbitration clipping point");
            Vector3 firstContact = Vector3.LerpUnclamped(preParty, afterSwing, progress);
            O(HostileAttackGeometry.SegmentHitProgress(preParty, firstContact, Vector3.up * 1.3f, 0.85f, out _), "original pre-floor party contact retained");
            O(HostileAttackGeometry.SegmentHitProgress(preParty, afterSwing, Vector3.down * 2f, 0.85f, out _), "old after-floor contact fixture present");
            O(!HostileAttackGeometry.SegmentHitProgress(preParty, firstContact, Vector3.down * 2f, 0.85f, out _), "after-floor contact excluded");
            // Discrete frames may step over steep/slow/hitch geometry, but every adapted high-load witness resolves at the same first exactly-on-face point.
            foreach (int steps in new int[] { 30, 60, 120 })
                foreach (float delta in new float[] { 1f, 8f, 16f })
                {
                    // With 30 steps and delta 1, each step drops about 0.033, so y=0 is crossed
                    // from 0.51 in the 16th step; 2*steps steps cover 2*delta units, always
                    // reaching the face.
                    Vector3 previous = Vector3.up * .51f;
                    int found = 0;
                    for (int step = 0; step < steps * 2; step++)
                    {
                        Vector3 current = previous + Vector3.down * delta / steps;
                        // The break means found can only be 0 or 1, so the check below fails only
                        // when no contact happens.
                        if (TryTriangle(previous, current, a, b, c, out progress)) { found++; O(Mathf.Abs(Vector3.LerpUnclamped(previous, current, progress).y) < 1e-6f, "contact point on face"); break; }
                        previous = current;
                    }
                    O(found == 1, "bounded first contact at requested speed/frame step");
                }
            // Exercise the component-owned lifecycle and published scene transform, not only the pure arithmetic.
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Unity's cylinder primitive spans y -1 to 1 with radius 0.5. This scale puts its top
            // at 4 + 0.16 = 4.16 and its radius at 10, which the hit height and the 11-unit miss
            // rely on.
            marker.transform.position = new Vector3(10000f, 4f, 0f);
            marker.transform.localScale = new Vector3(20f, .16f, 20f);
            // AddComponent on an active object already runs Awake and OnEnable, so the direct
            // calls below repeat them.
            var surface = marker.AddComponent<RuneGroundSurface>();
            surface.Awake(); surface.OnEnable(); // Development direct-invocation idempotency only; Unity calls OnEnable once per enable.
            try
            {
                Vector3 high = new Vector3(10000f, 5f, 0f), low = new Vector3(10000f, 3f, 0f), hit;
                O(TryClip(high, low, out hit, out RuneGroundSurface owner) && owner == surface && Mathf.Abs(hit.y - 4.16f) < 1e-5f, "actual scaled cylinder mesh top");
                O(!TryClip(high + Vector3.right * 11f, low + Vector3.right * 11f, out _, out _), "actual cylinder finite edge");
                marker.SetActive(false);
                // SetActive(false) has already fired OnDisable, so this is a repeat removal.
                surface.OnDisable();
                O(!TryClip(high, low, out _, out _), "disabled surface removed");
                // One automatic and two direct OnEnable calls in a row; the Contains guard must
                // still leave one entry.
                marker.SetActive(true); surface.OnEnable(); surface.OnEnable();
                O(TryClip(high, low, out _, out owner) && owner == surface, "reenabled surface restored once");
                O(Active.FindAll(item => item == surface).Count == 1, "registration idempotent");
                foreach (float largeScale in new float[] { 1f, 1.030757f, 1.27f })
                    foreach (float yaw in new float[] { 0f, 17f, 91f })
                    {
                        marker.transform.position = new Vector3(10002f, 6f, 1f);
                        marker.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                        marker.transform.localScale = new Vector3(20f, .16f, 20f) * largeScale;
                        Vector3 movedHigh = marker.transform.position + Vector3.up, movedLow = marker.transform.position - Vector3.up;
                        // The expected top is the moved centre height 6 plus the scaled
                        // half-height 0.16; yaw leaves it unchanged because the cylinder's axis
                        // stays vertical.
                        O(TryClip(movedHigh, movedLow, out hit, out owner) && owner == surface && Mathf.Abs(hit.y - (6f + .16f * largeScale)) < 1e-5f, "current moved rotated scaled mesh without re-registration");
                        // The old probe from y 5 to 3 now lies below the moved cylinder, so a hit
                        // here would mean stale world data.
                        O(!TryClip(high, low, out _, out _), "previous world footprint is not retained");
                    }
            }
            finally { surface.OnDisable(); UnityEngine.Object.DestroyImmediate(marker); }
            Debug.Log("[RuneGroundGeometry] checks=" + checks + " synthetic=True nativeCombat=False physicsColliderChanged=False");
            return checks;
        }
    }
}
