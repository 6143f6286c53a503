// Stand-in for the Unity engine (UnityEngine.PhysicsModule): colliders keep their shapes; queries against them use plain geometry.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A collider. Like Unity's AddComponent, a collider on an object with a MeshFilter takes its
    /// size from the mesh (here when it is first needed); otherwise it has the unit defaults.
    /// </summary>
    public class Collider : Component
    {
        private static readonly List<Collider> colliders = new List<Collider>();

        public Collider()
        {
            colliders.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the collider's shape.</summary>
        public Bounds bounds => WorldShape().Box;

        /// <summary>The point of the collider nearest the position; the position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => WorldShape().Closest(position);

        /// <summary>Casts the ray against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Vector3 direction = ray.direction.normalized;
            if (!WorldShape().Raycast(ray.origin, direction, maxDistance, out float distance, out Vector3 normal, out int triangle)) return false;
            hitInfo = new RaycastHit(this, ray.origin + direction * distance, normal, distance, triangle);
            return true;
        }

        internal ColliderShape WorldShape() => Shape(transform.position, transform.rotation);

        /// <summary>The collider's shape in world space, placed at the given pose (scale from the transform).</summary>
        internal virtual ColliderShape Shape(Vector3 position, Quaternion rotation) => new CapsuleShape(position, position, 0f);

        /// <summary>The bounds of the mesh beside this collider, if it has one.</summary>
        internal bool MeshBounds(out Bounds bounds)
        {
            var filter = gameObject.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                bounds = filter.sharedMesh.bounds;
                return true;
            }
            bounds = default(Bounds);
            return false;
        }

        /// <summary>The live colliders that queries can see.</summary>
        internal static List<Collider> Live()
        {
            colliders.RemoveAll(collider => collider == null);
            var result = new List<Collider>(colliders.Count);
            foreach (Collider collider in colliders)
                if (collider.enabled && (object)collider.gameObject != null && collider.gameObject.activeInHierarchy) result.Add(collider);
            return result;
        }

        internal static Vector3 MaxAbs(Vector3 scale) => new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
    }

    public sealed class BoxCollider : Collider
    {
        private bool fitted;
        private Vector3 center;
        /// <summary>
        /// With no MeshFilter mesh, center stays at zero and size at one. Unity's BoxCollider has
        /// public center and size properties, but this stub gives no way to change them. The same
        /// holds for the sphere's center and radius and the capsule's center, radius, height and
        /// direction below.
        /// </summary>
        private Vector3 size = Vector3.one;

        internal override ColliderShape Shape(Vector3 position, Quaternion rotation)
        {
            if (!fitted)
            {
                fitted = true;
                if (MeshBounds(out Bounds bounds))
                {
                    center = bounds.center;
                    size = bounds.size;
                }
            }
            Vector3 scale = MaxAbs(transform.lossyScale);
            return new BoxShape(position + rotation * Vector3.Scale(transform.lossyScale, center), rotation,
                Vector3.Scale(scale, size) * 0.5f);
        }
    }

    public sealed class SphereCollider : Collider
    {
        private bool fitted;
        private Vector3 center;
        private float radius = 0.5f;

        internal override ColliderShape Shape(Vector3 position, Quaternion rotation)
        {
            if (!fitted)
            {
                fitted = true;
                if (MeshBounds(out Bounds bounds))
                {
                    center = bounds.center;
                    Vector3 e = bounds.extents;
                    radius = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
                }
            }
            Vector3 scale = MaxAbs(transform.lossyScale);
            Vector3 middle = position + rotation * Vector3.Scale(transform.lossyScale, center);
            return new CapsuleShape(middle, middle, radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        private bool fitted;
        private Vector3 center;
        private float radius = 0.5f;
        private float height = 2f;
        // 0 = x, 1 = y, 2 = z.
        private int direction = 1;

        internal override ColliderShape Shape(Vector3 position, Quaternion rotation)
        {
            if (!fitted)
            {
                fitted = true;
                if (MeshBounds(out Bounds bounds))
                {
                    center = bounds.center;
                    Vector3 s = bounds.size;
                    direction = s.y >= s.x && s.y >= s.z ? 1 : s.x >= s.z ? 0 : 2;
                    height = s[direction];
                    radius = Mathf.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]) * 0.5f;
                }
            }
            Vector3 scale = MaxAbs(transform.lossyScale);
            Vector3 middle = position + rotation * Vector3.Scale(transform.lossyScale, center);
            var axisLocal = new Vector3(direction == 0 ? 1f : 0f, direction == 1 ? 1f : 0f, direction == 2 ? 1f : 0f);
            float worldRadius = radius * Mathf.Max(scale[(direction + 1) % 3], scale[(direction + 2) % 3]);
            float half = Mathf.Max(height * scale[direction] * 0.5f - worldRadius, 0f);
            Vector3 axis = rotation * axisLocal;
            return new CapsuleShape(middle - axis * half, middle + axis * half, worldRadius);
        }
    }

    public sealed class MeshCollider : Collider
    {
        private bool fitted;
        private Mesh mesh;
        // The world triangles of the last pose asked for, kept while mesh and pose stay the same.
        private Vector3[] cachedVertices;
        private Matrix4x4 cachedPose;
        private Vector3[] cachedWorld;

        /// <summary>
        /// When convex is set, Unity builds a convex hull from the mesh's vertices. Here, convex
        /// only makes MeshShape treat the mesh's own triangles as the faces of a solid.
        /// </summary>
        public bool convex { get; set; }

        public Mesh sharedMesh
        {
            get
            {
                if (!fitted)
                {
                    fitted = true;
                    var filter = gameObject.GetComponent<MeshFilter>();
                    if (mesh == null && filter != null) mesh = filter.sharedMesh;
                }
                return mesh;
            }
            set
            {
                fitted = true;
                mesh = value;
            }
        }

        internal override ColliderShape Shape(Vector3 position, Quaternion rotation)
        {
            Mesh source = sharedMesh;
            // With no mesh, the collider acts as a zero-radius point at the transform's position,
            // which a ray or overlap can still touch exactly. In Unity, a mesh collider without a
            // mesh takes part in no collision or query.
            if (source == null) return new CapsuleShape(position, position, 0f);
            Matrix4x4 pose = Matrix4x4.TRS(position, rotation, transform.lossyScale);
            Vector3[] vertices = source.VertexData;
            if (!ReferenceEquals(vertices, cachedVertices) || pose != cachedPose || cachedWorld == null)
            {
                var world = new Vector3[vertices.Length];
                for (int i = 0; i < vertices.Length; i++) world[i] = pose.MultiplyPoint3x4(vertices[i]);
                cachedVertices = vertices;
                cachedPose = pose;
                cachedWorld = world;
            }
            return new MeshShape(cachedWorld, source.SubMeshIndices, convex);
        }
    }
}
