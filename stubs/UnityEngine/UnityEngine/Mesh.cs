// Stand-in for the Unity engine (UnityEngine.CoreModule): meshes keep their data; bounds and normals are computed for real.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>
    /// Vertex data, sub-meshes of triangles and skinning data. Arrays are replaced, never changed
    /// in place, so a copied mesh never shares changes with its source.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector4[] tangentArray = new Vector4[0];
        private Color32[] colorArray = new Color32[0];
        private Vector4[][] uvChannels = new Vector4[8][];
        private int[][] subMeshes = { new int[0] };
        private Matrix4x4[] bindposeArray = new Matrix4x4[0];
        private BoneWeight[] boneWeightArray = new BoneWeight[0];

        public Mesh()
        {
            name = string.Empty;
        }

        public Bounds bounds { get; private set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => vertexArray.Length;
        /// <summary>
        /// Always 0 here, because this stub keeps no blend shapes; Unity returns the number of
        /// blend shapes the mesh has.
        /// </summary>
        public int blendShapeCount => 0;

        public int subMeshCount
        {
            get => subMeshes.Length;
            // Unity's subMeshCount has a public setter. Here it is private, so only SetTriangles
            // can grow the count.
            private set
            {
                var resized = new int[Math.Max(0, value)][];
                for (int i = 0; i < resized.Length; i++) resized[i] = i < subMeshes.Length ? subMeshes[i] : new int[0];
                subMeshes = resized;
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = Copy(value);
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalArray.Clone();
            set => normalArray = Copy(value);
        }

        public Vector4[] tangents
        {
            get => (Vector4[])tangentArray.Clone();
            set => tangentArray = Copy(value);
        }

        public Color32[] colors32
        {
            get => (Color32[])colorArray.Clone();
            set => colorArray = Copy(value);
        }

        public Vector2[] uv
        {
            get => GetUV2(0);
            set => SetUV2(0, value);
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])bindposeArray.Clone();
            set => bindposeArray = Copy(value);
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])boneWeightArray.Clone();
            set => boneWeightArray = Copy(value);
        }

        /// <summary>All sub-meshes' indices one after another; setting makes one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] subMesh in subMeshes) all.AddRange(subMesh);
                return all.ToArray();
            }
            set
            {
                // Indices are not checked against vertexCount here. Unity reports an error for
                // indices that point past the last vertex.
                subMeshes = new[] { Copy(value) };
                RecalculateBounds();
            }
        }

        public void Clear()
        {
            vertexArray = new Vector3[0];
            normalArray = new Vector3[0];
            tangentArray = new Vector4[0];
            colorArray = new Color32[0];
            uvChannels = new Vector4[8][];
            subMeshes = new[] { new int[0] };
            bindposeArray = new Matrix4x4[0];
            boneWeightArray = new BoneWeight[0];
            bounds = default(Bounds);
        }

        /// <summary>How many bones (non-zero weights) move each vertex.</summary>
        public NativeArray<byte> GetBonesPerVertex()
        {
            var counts = new byte[boneWeightArray.Length];
            for (int i = 0; i < counts.Length; i++)
            {
                BoneWeight w = boneWeightArray[i];
                counts[i] = (byte)((w.weight0 > 0f ? 1 : 0) + (w.weight1 > 0f ? 1 : 0) + (w.weight2 > 0f ? 1 : 0) + (w.weight3 > 0f ? 1 : 0));
            }
            return new NativeArray<byte>(counts, Allocator.Temp);
        }

        public void SetVertices(List<Vector3> inVertices) => vertexArray = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertexArray = Copy(inVertices);
        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(vertexArray);
        }

        public void SetNormals(List<Vector3> inNormals) => normalArray = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normalArray = Copy(inNormals);

        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true) =>
            SetTriangles(inTriangles.ToArray(), submesh, calculateBounds);

        /// <summary>
        /// Neither check Unity makes is made here. Indices are not tested against vertexCount, and
        /// a sub-mesh index past the end silently grows subMeshCount. Unity logs an error in both
        /// cases instead of setting the triangles.
        /// </summary>
        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (submesh >= subMeshes.Length) subMeshCount = submesh + 1;
            var replaced = (int[][])subMeshes.Clone();
            replaced[submesh] = Copy(inTriangles);
            subMeshes = replaced;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetUVs(int channel, List<Vector2> inUVs) => SetUV2(channel, inUVs.ToArray());
        public void SetUVs(int channel, Vector2[] inUVs) => SetUV2(channel, inUVs);

        public void GetUVs(int channel, List<Vector2> result)
        {
            result.Clear();
            result.AddRange(GetUV2(channel));
        }

        public void GetUVs(int channel, List<Vector4> result)
        {
            result.Clear();
            if (uvChannels[channel] != null) result.AddRange(uvChannels[channel]);
        }

        /// <summary>Nothing to upload headless; the data stays, but is marked unreadable on request.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        /// <summary>
        /// Empty in this stub. Unity uses this call to optimise the mesh for frequent updates.
        /// </summary>
        public void MarkDynamic()
        {
        }

        /// <summary>The box around every vertex.</summary>
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex normal is the area-weighted sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            foreach (int[] subMesh in subMeshes)
            {
                for (int i = 0; i + 2 < subMesh.Length; i += 3)
                {
                    int a = subMesh[i], b = subMesh[i + 1], c = subMesh[i + 2];
                    Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        internal int[][] SubMeshIndices => subMeshes;
        internal Vector3[] VertexData => vertexArray;
        internal BoneWeight[] BoneWeightData => boneWeightArray;
        internal Matrix4x4[] BindposeData => bindposeArray;
        internal Vector3[] NormalData => normalArray;

        /// <summary>Copies every array of this mesh into the target (used by BakeMesh).</summary>
        internal void CopyInto(Mesh target)
        {
            target.vertexArray = vertexArray;
            target.normalArray = normalArray;
            target.tangentArray = tangentArray;
            target.colorArray = colorArray;
            target.uvChannels = (Vector4[][])uvChannels.Clone();
            target.subMeshes = subMeshes;
            target.bindposeArray = bindposeArray;
            target.boneWeightArray = boneWeightArray;
            target.bounds = bounds;
        }

        internal void SetVertexData(Vector3[] positions, Vector3[] directions)
        {
            vertexArray = positions;
            normalArray = directions;
        }

        private Vector2[] GetUV2(int channel)
        {
            Vector4[] data = uvChannels[channel];
            if (data == null) return new Vector2[0];
            var result = new Vector2[data.Length];
            for (int i = 0; i < data.Length; i++) result[i] = new Vector2(data[i].x, data[i].y);
            return result;
        }

        private void SetUV2(int channel, Vector2[] data)
        {
            var channels = (Vector4[][])uvChannels.Clone();
            if (data == null) channels[channel] = null;
            else
            {
                channels[channel] = new Vector4[data.Length];
                for (int i = 0; i < data.Length; i++) channels[channel][i] = new Vector4(data[i].x, data[i].y, 0f, 0f);
            }
            uvChannels = channels;
        }

        private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        // ---- Primitive shapes for GameObject.CreatePrimitive ----

        /// <summary>The mesh of a primitive: Cube 1 m, Sphere 1 m across, Cylinder and Capsule 2 m tall
        /// and 1 m across, Plane 10x10 m facing up, Quad 1x1 m facing -z.</summary>
        internal static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            var builder = new PrimitiveBuilder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                        Vector3 v = Vector3.Cross(normal, u);
                        builder.Quad(normal * 0.5f, u * 0.5f, v * 0.5f, normal);
                    }
                    break;
                case PrimitiveType.Sphere:
                    builder.Lathe(24, 16, 0f, 0f);
                    break;
                case PrimitiveType.Capsule:
                    builder.Lathe(24, 16, -0.5f, 0.5f);
                    break;
                case PrimitiveType.Cylinder:
                    builder.Cylinder(20, 0.5f, 1f);
                    break;
                case PrimitiveType.Plane:
                    builder.Grid(10, 10f);
                    break;
                case PrimitiveType.Quad:
                    builder.Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f, Vector3.back);
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertexArray = builder.Positions.ToArray();
            mesh.normalArray = builder.Normals.ToArray();
            mesh.SetUV2(0, builder.Uvs.ToArray());
            mesh.subMeshes = new[] { builder.Indices.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        private sealed class PrimitiveBuilder
        {
            public readonly List<Vector3> Positions = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Indices = new List<int>();

            private int Vertex(Vector3 position, Vector3 normal, Vector2 uv)
            {
                Positions.Add(position);
                Normals.Add(normal);
                Uvs.Add(uv);
                return Positions.Count - 1;
            }

            // Front faces wind clockwise seen from outside: their Cross(b - a, c - a) points along
            // the outward normal.
            private void Triangle(int a, int b, int c, Vector3 outward)
            {
                Vector3 face = Vector3.Cross(Positions[b] - Positions[a], Positions[c] - Positions[a]);
                if (Vector3.Dot(face, outward) < 0f) (b, c) = (c, b);
                Indices.Add(a);
                Indices.Add(b);
                Indices.Add(c);
            }

            public void Quad(Vector3 center, Vector3 u, Vector3 v, Vector3 normal)
            {
                int a = Vertex(center - u - v, normal, new Vector2(0f, 0f));
                int b = Vertex(center + u - v, normal, new Vector2(1f, 0f));
                int c = Vertex(center + u + v, normal, new Vector2(1f, 1f));
                int d = Vertex(center - u + v, normal, new Vector2(0f, 1f));
                Triangle(a, b, c, normal);
                Triangle(a, c, d, normal);
            }

            /// <summary>A sphere of diameter 1 around y; a capsule when the lower half is moved by
            /// lowShift and the upper half by highShift (the equator ring is doubled).</summary>
            public void Lathe(int sides, int rings, float lowShift, float highShift)
            {
                var ringLatitudes = new List<float>();
                var ringShifts = new List<float>();
                for (int ring = 0; ring <= rings; ring++)
                {
                    float latitude = Mathf.PI * ring / rings;
                    if (ring * 2 <= rings) { ringLatitudes.Add(latitude); ringShifts.Add(lowShift); }
                    if (ring * 2 >= rings && (ring * 2 != rings || highShift != lowShift)) { ringLatitudes.Add(latitude); ringShifts.Add(highShift); }
                }
                int start = Positions.Count, count = ringLatitudes.Count;
                for (int ring = 0; ring < count; ring++)
                {
                    float latitude = ringLatitudes[ring];
                    for (int side = 0; side <= sides; side++)
                    {
                        float longitude = 2f * Mathf.PI * side / sides;
                        var direction = new Vector3(Mathf.Sin(latitude) * Mathf.Cos(longitude), -Mathf.Cos(latitude), Mathf.Sin(latitude) * Mathf.Sin(longitude));
                        Vertex(direction * 0.5f + Vector3.up * ringShifts[ring], direction, new Vector2((float)side / sides, (float)ring / (count - 1)));
                    }
                }
                for (int ring = 0; ring < count - 1; ring++)
                {
                    for (int side = 0; side < sides; side++)
                    {
                        int a = start + ring * (sides + 1) + side, b = a + 1, c = a + sides + 1, d = c + 1;
                        Vector3 outward = Normals[a] + Normals[b] + Normals[c] + Normals[d];
                        if (ring > 0) Triangle(a, b, d, outward);
                        if (ring < count - 2) Triangle(a, d, c, outward);
                    }
                }
            }

            public void Cylinder(int sides, float radius, float halfHeight)
            {
                int start = Positions.Count;
                for (int side = 0; side <= sides; side++)
                {
                    float angle = 2f * Mathf.PI * side / sides;
                    var normal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vertex(normal * radius + Vector3.down * halfHeight, normal, new Vector2((float)side / sides, 0f));
                    Vertex(normal * radius + Vector3.up * halfHeight, normal, new Vector2((float)side / sides, 1f));
                }
                for (int side = 0; side < sides; side++)
                {
                    int a = start + side * 2, b = a + 1, c = a + 2, d = a + 3;
                    Vector3 outward = Normals[a] + Normals[c];
                    Triangle(a, b, d, outward);
                    Triangle(a, d, c, outward);
                }
                foreach (float sign in new[] { -1f, 1f })
                {
                    var normal = new Vector3(0f, sign, 0f);
                    int center = Vertex(normal * halfHeight, normal, new Vector2(0.5f, 0.5f));
                    int first = Positions.Count;
                    for (int side = 0; side <= sides; side++)
                    {
                        float angle = 2f * Mathf.PI * side / sides;
                        var rim = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        Vertex(rim * radius + normal * halfHeight, normal, new Vector2(0.5f + rim.x * 0.5f, 0.5f + rim.z * 0.5f));
                    }
                    for (int side = 0; side < sides; side++) Triangle(center, first + side, first + side + 1, normal);
                }
            }

            public void Grid(int cells, float size)
            {
                int start = Positions.Count;
                for (int z = 0; z <= cells; z++)
                    for (int x = 0; x <= cells; x++)
                        Vertex(new Vector3(size * ((float)x / cells - 0.5f), 0f, size * ((float)z / cells - 0.5f)), Vector3.up,
                            new Vector2(1f - (float)x / cells, 1f - (float)z / cells));
                for (int z = 0; z < cells; z++)
                {
                    for (int x = 0; x < cells; x++)
                    {
                        int a = start + z * (cells + 1) + x, b = a + 1, c = a + cells + 1, d = c + 1;
                        Triangle(a, b, d, Vector3.up);
                        Triangle(a, d, c, Vector3.up);
                    }
                }
            }
        }
    }
}
