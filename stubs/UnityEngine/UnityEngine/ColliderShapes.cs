// Stand-in for the Unity engine (UnityEngine.PhysicsModule): the plain geometry behind the physics queries (world-space shapes).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A collider's solid in world space.</summary>
    internal abstract class ColliderShape
    {
        /// <summary>The world box around the shape.</summary>
        public abstract Bounds Box { get; }

        /// <summary>The first point where the ray enters the shape; a ray starting inside hits nothing.</summary>
        public abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal, out int triangle);

        /// <summary>The point of the shape nearest p; p itself when inside.</summary>
        public abstract Vector3 Closest(Vector3 p);

        /// <summary>The distance between the segment and the solid (0 when they touch), with the nearest points.</summary>
        public abstract float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment);

        /// <summary>The edges that outline the shape (for overlap tests between two shapes).</summary>
        public abstract IEnumerable<(Vector3, Vector3)> Edges();

        /// <summary>True when the two solids touch.</summary>
        public static bool Overlap(ColliderShape first, ColliderShape second)
        {
            if (!first.Box.Intersects(second.Box)) return false;
            if (first is CapsuleShape capsule) return second.SegmentDistance(capsule.A, capsule.B, out _, out _) <= capsule.Radius;
            if (second is CapsuleShape other) return first.SegmentDistance(other.A, other.B, out _, out _) <= other.Radius;
            foreach (var (a, b) in first.Edges())
                if (second.SegmentDistance(a, b, out _, out _) <= 1e-6f) return true;
            foreach (var (a, b) in second.Edges())
                if (first.SegmentDistance(a, b, out _, out _) <= 1e-6f) return true;
            return false;
        }

        // ---- helpers ----

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length = Vector3.Dot(ab, ab);
            if (length <= 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length);
        }

        /// <summary>The nearest points of two segments.</summary>
        public static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f)
            {
                s = t = 0f;
            }
            else if (a <= 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denominator = a * e - b * b;
                    s = denominator > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).magnitude;
        }

        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denominator = 1f / (va + vb + vc);
            return a + ab * (vb * denominator) + ac * (vc * denominator);
        }

        /// <summary>Where the ray crosses the triangle (two-sided), as a distance along the ray.</summary>
        public static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(direction, e2);
            float determinant = Vector3.Dot(e1, p);
            if (Mathf.Abs(determinant) < 1e-12f) return false;
            float inverse = 1f / determinant;
            Vector3 s = origin - a;
            float u = Vector3.Dot(s, p) * inverse;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(direction, q) * inverse;
            if (v < 0f || u + v > 1f) return false;
            distance = Vector3.Dot(e2, q) * inverse;
            return distance >= 0f;
        }

        public static Bounds Around(IEnumerable<Vector3> points, float margin)
        {
            bool first = true;
            Vector3 low = Vector3.zero, high = Vector3.zero;
            foreach (Vector3 point in points)
            {
                low = first ? point : Vector3.Min(low, point);
                high = first ? point : Vector3.Max(high, point);
                first = false;
            }
            var grow = Vector3.one * margin;
            return new Bounds((low + high) * 0.5f, high - low + grow * 2f);
        }
    }

    /// <summary>All points within Radius of the segment A-B (a sphere when A equals B).</summary>
    internal sealed class CapsuleShape : ColliderShape
    {
        public readonly Vector3 A, B;
        public readonly float Radius;

        public CapsuleShape(Vector3 a, Vector3 b, float radius)
        {
            A = a;
            B = b;
            Radius = radius;
        }

        public override Bounds Box => Around(new[] { A, B }, Radius);

        public override Vector3 Closest(Vector3 p)
        {
            Vector3 core = ClosestOnSegment(p, A, B), away = p - core;
            float distance = away.magnitude;
            return distance <= Radius ? p : core + away * (Radius / distance);
        }

        public override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            float distance = SegmentSegment(A, B, a, b, out Vector3 core, out onSegment);
            if (distance <= Radius)
            {
                onShape = onSegment;
                return 0f;
            }
            onShape = core + (onSegment - core) * (Radius / distance);
            return distance - Radius;
        }

        public override IEnumerable<(Vector3, Vector3)> Edges()
        {
            yield return (A, B);
        }

        public override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal, out int triangle)
        {
            distance = 0f;
            normal = Vector3.zero;
            triangle = -1;
            if ((ClosestOnSegment(origin, A, B) - origin).sqrMagnitude <= Radius * Radius) return false;
            float best = float.PositiveInfinity;
            Sphere(A);
            Sphere(B);
            Vector3 axis = B - A;
            float axisLength = axis.magnitude;
            if (axisLength > 1e-6f)
            {
                Vector3 unit = axis / axisLength, m = origin - A;
                Vector3 dPerp = direction - unit * Vector3.Dot(direction, unit), mPerp = m - unit * Vector3.Dot(m, unit);
                float qa = Vector3.Dot(dPerp, dPerp), qb = 2f * Vector3.Dot(dPerp, mPerp), qc = Vector3.Dot(mPerp, mPerp) - Radius * Radius;
                float discriminant = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && discriminant >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(discriminant)) / (2f * qa);
                    float along = Vector3.Dot(m + direction * t, unit);
                    if (t >= 0f && along >= 0f && along <= axisLength && t < best) best = t;
                }
            }
            if (best > maxDistance) return false;
            distance = best;
            Vector3 point = origin + direction * best;
            normal = (point - ClosestOnSegment(point, A, B)).normalized;
            return true;

            void Sphere(Vector3 center)
            {
                Vector3 m = origin - center;
                float b = Vector3.Dot(m, direction), c = Vector3.Dot(m, m) - Radius * Radius;
                float discriminant = b * b - c;
                if (discriminant < 0f) return;
                float t = -b - Mathf.Sqrt(discriminant);
                if (t >= 0f && t < best) best = t;
            }
        }
    }

    /// <summary>An oriented box: Center, rotation and half extents.</summary>
    internal sealed class BoxShape : ColliderShape
    {
        private readonly Vector3 center, half;
        private readonly Quaternion rotation, inverse;

        public BoxShape(Vector3 center, Quaternion rotation, Vector3 halfExtents)
        {
            this.center = center;
            this.rotation = rotation;
            inverse = Quaternion.Inverse(rotation);
            half = halfExtents;
        }

        private Vector3 Local(Vector3 p) => inverse * (p - center);
        private Vector3 World(Vector3 p) => center + rotation * p;

        private IEnumerable<Vector3> Corners()
        {
            for (int corner = 0; corner < 8; corner++)
                yield return World(new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z));
        }

        public override Bounds Box => Around(Corners(), 0f);

        public override Vector3 Closest(Vector3 p)
        {
            Vector3 local = Local(p);
            return World(new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z)));
        }

        public override IEnumerable<(Vector3, Vector3)> Edges()
        {
            var corners = new List<Vector3>(Corners());
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit < 8; bit <<= 1)
                    if ((i & bit) == 0) yield return (corners[i], corners[i | bit]);
        }

        /// <summary>The part of the segment a-b inside the box, as fractions along it.</summary>
        private bool Clip(Vector3 a, Vector3 b, out float enter, out float exit, out int enterAxis)
        {
            Vector3 la = Local(a), d = Local(b) - la;
            enter = 0f;
            exit = 1f;
            enterAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-12f)
                {
                    if (la[axis] < -half[axis] || la[axis] > half[axis]) return false;
                    continue;
                }
                float t1 = (-half[axis] - la[axis]) / d[axis], t2 = (half[axis] - la[axis]) / d[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                }
                exit = Mathf.Min(exit, t2);
                if (enter > exit) return false;
            }
            return true;
        }

        public override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            if (Clip(a, b, out float enter, out _, out _))
            {
                onShape = onSegment = a + (b - a) * enter;
                return 0f;
            }
            onSegment = a;
            onShape = Closest(a);
            float best = (onShape - a).magnitude;
            Vector3 atB = Closest(b);
            if ((atB - b).magnitude < best)
            {
                best = (atB - b).magnitude;
                onSegment = b;
                onShape = atB;
            }
            foreach (var (p, q) in Edges())
            {
                float distance = SegmentSegment(p, q, a, b, out Vector3 onEdge, out Vector3 onQuery);
                if (distance < best)
                {
                    best = distance;
                    onShape = onEdge;
                    onSegment = onQuery;
                }
            }
            return best;
        }

        public override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal, out int triangle)
        {
            distance = 0f;
            normal = Vector3.zero;
            triangle = -1;
            float reach = float.IsInfinity(maxDistance) ? 1e7f : maxDistance;
            if (!Clip(origin, origin + direction * reach, out float enter, out _, out int axis) || axis < 0) return false;
            distance = enter * reach;
            var local = Vector3.zero;
            local[axis] = (inverse * direction)[axis] > 0f ? -1f : 1f;
            normal = rotation * local;
            return true;
        }
    }

    /// <summary>The triangles of a mesh in world space; a convex mesh is also solid inside.</summary>
    internal sealed class MeshShape : ColliderShape
    {
        private readonly Vector3[] vertices;
        private readonly int[][] subMeshes;
        private readonly bool convex;

        public MeshShape(Vector3[] vertices, int[][] subMeshes, bool convex)
        {
            this.vertices = vertices;
            this.subMeshes = subMeshes;
            this.convex = convex;
        }

        public override Bounds Box => Around(vertices, 0f);

        private IEnumerable<(Vector3 a, Vector3 b, Vector3 c, int index)> Triangles()
        {
            int index = 0;
            foreach (int[] indices in subMeshes)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3, index++)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    if (a < vertices.Length && b < vertices.Length && c < vertices.Length) yield return (vertices[a], vertices[b], vertices[c], index);
                }
            }
        }

        /// <summary>Inside a convex mesh: behind every face (front faces point out).</summary>
        private bool Inside(Vector3 p)
        {
            if (!convex) return false;
            bool any = false;
            foreach (var (a, b, c, _) in Triangles())
            {
                Vector3 face = Vector3.Cross(b - a, c - a);
                if (face.sqrMagnitude < 1e-18f) continue;
                // A point counts as inside only when it lies on or behind the plane of every
                // non-degenerate face, so the solid is the intersection of those half-spaces. For
                // a mesh that is not closed and convex, or whose faces point inward, this differs
                // from the convex hull Unity builds from the vertices.
                if (Vector3.Dot(face, p - a) > 0f) return false;
                any = true;
            }
            return any;
        }

        public override Vector3 Closest(Vector3 p)
        {
            if (Inside(p)) return p;
            // For a non-convex mesh, and for a point outside a convex one, this gives the nearest
            // point on any triangle. Unity's Collider.ClosestPoint supports a mesh collider only
            // when it is convex.
            Vector3 best = p;
            float bestDistance = float.PositiveInfinity;
            foreach (var (a, b, c, _) in Triangles())
            {
                Vector3 point = ClosestOnTriangle(p, a, b, c);
                float distance = (point - p).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = point;
                }
            }
            return best;
        }

        public override IEnumerable<(Vector3, Vector3)> Edges()
        {
            foreach (var (a, b, c, _) in Triangles())
            {
                yield return (a, b);
                yield return (b, c);
                yield return (c, a);
            }
        }

        public override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            if (Inside(a) || Inside(b))
            {
                onSegment = onShape = Inside(a) ? a : b;
                return 0f;
            }
            float best = float.PositiveInfinity;
            Vector3 bestShape = a, bestSegment = a;
            Vector3 direction = b - a;
            float length = direction.magnitude;
            foreach (var (p, q, r, _) in Triangles())
            {
                if (length > 1e-9f && RayTriangle(a, direction / length, p, q, r, out float along) && along <= length)
                {
                    onShape = onSegment = a + direction / length * along;
                    return 0f;
                }
                Consider(a, ClosestOnTriangle(a, p, q, r));
                Consider(b, ClosestOnTriangle(b, p, q, r));
                Edge(p, q);
                Edge(q, r);
                Edge(r, p);
            }
            onShape = bestShape;
            onSegment = bestSegment;
            return best;

            void Consider(Vector3 segmentPoint, Vector3 shapePoint)
            {
                float distance = (segmentPoint - shapePoint).magnitude;
                if (distance >= best) return;
                best = distance;
                bestSegment = segmentPoint;
                bestShape = shapePoint;
            }

            void Edge(Vector3 p, Vector3 q)
            {
                SegmentSegment(p, q, a, b, out Vector3 onEdge, out Vector3 onQuery);
                Consider(onQuery, onEdge);
            }
        }

        public override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal, out int triangle)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            triangle = -1;
            if (Inside(origin)) return false;
            foreach (var (a, b, c, index) in Triangles())
            {
                Vector3 face = Vector3.Cross(b - a, c - a);
                bool front = Vector3.Dot(face, direction) < 0f;
                if (!front && !(Physics.queriesHitBackfaces && !convex)) continue;
                if (!RayTriangle(origin, direction, a, b, c, out float along) || along > maxDistance || along >= distance) continue;
                distance = along;
                triangle = index;
                normal = (front ? face : -face).normalized;
            }
            return triangle >= 0;
        }
    }
}
