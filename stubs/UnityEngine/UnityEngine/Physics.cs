// Stand-in for the Unity engine (UnityEngine.PhysicsModule): queries test the colliders the code made with plain geometry; nothing is simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        private Collider hitCollider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance, int triangleIndex)
        {
            hitCollider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            this.triangleIndex = triangleIndex;
        }

        public Collider collider => hitCollider;
        public Transform transform => hitCollider != null ? hitCollider.transform : null;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; private set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Whether rays hit the back faces of mesh colliders.</summary>
        public static bool queriesHitBackfaces { get; set; }

        /// <summary>
        /// Fixed at true and never set, whereas Unity exposes Physics.queriesHitTriggers as a
        /// public property that defaults to true; a UseGlobal query therefore always includes
        /// triggers here.
        /// </summary>
        private static bool queriesHitTriggers = true;

        /// <summary>Nothing to sync: queries read the transforms as they are.</summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>The nearest hit along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            return true;
        }

        /// <summary>Every hit along the ray, nearest first, as many as the buffer holds.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // RayHits sorts by distance, so the buffer fills nearest first here, while Unity makes
            // no promise about the order of RaycastNonAlloc results.
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>The colliders touching the capsule around point0-point1.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            var capsule = new CapsuleShape(point0, point1, radius);
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
                if (ColliderShape.Overlap(capsule, collider.WorldShape())) result.Add(collider);
            return result.ToArray();
        }

        /// <summary>
        /// Sweeps the capsule along the direction and reports every collider it meets, where it
        /// first touches. A collider already touching at the start is reported at distance 0 with
        /// a zero point and the normal against the sweep, as Unity does.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return result.ToArray();
            Vector3 unit = direction.normalized;
            // An infinite maxDistance becomes 100000 units here, so colliders beyond that are
            // never reported; Unity sweeps without such a cap.
            float reach = float.IsInfinity(maxDistance) ? 1e5f : maxDistance;
            Bounds swept = new CapsuleShape(point1, point2, radius).Box;
            swept.Encapsulate(new CapsuleShape(point1 + unit * reach, point2 + unit * reach, radius).Box);
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                ColliderShape shape = collider.WorldShape();
                if (!shape.Box.Intersects(swept)) continue;
                float travelled = 0f;
                // Each step advances by the current gap, and by at least 0.0005. After 512 steps
                // the collider is dropped without a hit, whereas Unity's sweep is exact and has no
                // step limit.
                for (int step = 0; step < 512; step++)
                {
                    Vector3 a = point1 + unit * travelled, b = point2 + unit * travelled;
                    float gap = shape.SegmentDistance(a, b, out Vector3 onShape, out Vector3 onSegment) - radius;
                    if (gap <= 5e-4f)
                    {
                        if (step == 0 && gap < -5e-4f)
                        {
                            result.Add(new RaycastHit(collider, Vector3.zero, -unit, 0f, -1));
                            break;
                        }
                        Vector3 away = onSegment - onShape;
                        Vector3 normal = away.sqrMagnitude > 1e-12f ? away.normalized : -unit;
                        result.Add(new RaycastHit(collider, onShape, normal, travelled, -1));
                        break;
                    }
                    travelled += Mathf.Max(gap, 5e-4f);
                    if (travelled > reach) break;
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Whether the two colliders, placed at the given poses, overlap; if so, the direction to
        /// move the first one along (away from the second) and how far it must go to come free.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            ColliderShape second = colliderB.Shape(positionB, rotationB);
            if (!ColliderShape.Overlap(colliderA.Shape(positionA, rotationA), second)) return false;
            Bounds firstBox = colliderA.Shape(positionA, rotationA).Box;
            // Unity returns the minimum translation between the two shapes. Here the direction
            // runs from the second shape's nearest point to the first one's box centre, and the
            // distance is found by bisection along it, so both values can differ from Unity's.
            Vector3 away = firstBox.center - second.Closest(firstBox.center);
            if (away.sqrMagnitude < 1e-12f) away = firstBox.center - second.Box.center;
            direction = away.sqrMagnitude > 1e-12f ? away.normalized : Vector3.up;
            float low = 0f, high = firstBox.size.magnitude + second.Box.size.magnitude;
            for (int i = 0; i < 24; i++)
            {
                float middle = (low + high) * 0.5f;
                if (ColliderShape.Overlap(colliderA.Shape(positionA + direction * middle, rotationA), second)) low = middle;
                else high = middle;
            }
            distance = high;
            return true;
        }

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 unit = direction.normalized;
            var ray = new Ray(origin, unit);
            foreach (Collider collider in Candidates(layerMask, query))
            {
                ColliderShape shape = collider.WorldShape();
                if (!shape.Box.IntersectRay(ray, out float entry) || entry > maxDistance) continue;
                if (shape.Raycast(origin, unit, maxDistance, out float distance, out Vector3 normal, out int triangle))
                    hits.Add(new RaycastHit(collider, origin + unit * distance, normal, distance, triangle));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider collider in Collider.Live())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && !triggers) continue;
                yield return collider;
            }
        }
    }

    /// <summary>A body's state; forces change its velocity, nothing moves it.</summary>
    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Velocity cannot be read back and mass stays 1, unlike Unity, where Rigidbody.velocity
        /// and Rigidbody.mass are public properties.
        /// </summary>
        private Vector3 velocity;
        private Vector3 angularVelocity;
        private float mass = 1f;

        public bool isKinematic { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) velocity += Change(force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Torque is divided by mass here, while Unity divides it by the body's inertia tensor.
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }

        private Vector3 Change(Vector3 amount, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return amount * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / mass;
                default: return amount;
            }
        }
    }

    /// <summary>Layer names: the builtin layers only.</summary>
    public struct LayerMask
    {
        private static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        /// <summary>The builtin layer of that name, or -1.</summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < builtin.Length; i++)
                if (builtin[i] != null && builtin[i] == layerName) return i;
            return -1;
        }
    }
}
