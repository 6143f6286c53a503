// Stand-in for the Unity engine (UnityEngine.CoreModule): renderers keep their materials and report real bounds; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    /// <summary>
    /// Materials follow Unity's rule: reading material or materials gives this renderer its own
    /// copy of each shared material the first time. Arrays are replaced, never changed in place.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] materialArray = new Material[0];
        private bool[] ownedArray = new bool[0];
        // Index 0 holds the block for the whole renderer, index i + 1 the block for material i.
        private MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[0];
        private bool hasLocalBounds;
        private Bounds localBoundsValue;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1u;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => materialArray.Length > 0 ? materialArray[0] : null;
            set => SetSlot(value, false);
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materialArray.Clone();
            set
            {
                materialArray = value != null ? (Material[])value.Clone() : new Material[0];
                ownedArray = new bool[materialArray.Length];
            }
        }

        /// <summary>This renderer's own copy of the first material, made on first read.</summary>
        public Material material
        {
            get
            {
                if (materialArray.Length == 0 || materialArray[0] == null) return null;
                if (!ownedArray[0]) Own(0);
                return materialArray[0];
            }
            set => SetSlot(value, true);
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < materialArray.Length; i++)
                    if (materialArray[i] != null && !ownedArray[i]) Own(i);
                return (Material[])materialArray.Clone();
            }
        }

        /// <summary>The world-space box around what this renderer draws.</summary>
        public Bounds bounds => hasLocalBounds ? ToWorld(localBoundsValue, BoundsSpace()) : WorldBounds();

        public Bounds localBounds
        {
            get => hasLocalBounds ? localBoundsValue : LocalShape();
            set
            {
                localBoundsValue = value;
                hasLocalBounds = true;
            }
        }

        /// <summary>True while some enabled camera has the renderer's bounds in view.</summary>
        public bool isVisible
        {
            get
            {
                if (!enabled || forceRenderingOff || !gameObject.activeInHierarchy) return false;
                Bounds box = bounds;
                foreach (Camera camera in Camera.Live())
                    if (camera.Sees(box, gameObject.layer)) return true;
                return false;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(0, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex + 1, properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetBlock(0, dest);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetBlock(materialIndex + 1, dest);

        /// <summary>The shape's box in the renderer's own space.</summary>
        internal virtual Bounds LocalShape() => default(Bounds);

        /// <summary>The world box of the shape; by default the local box through the transform.</summary>
        internal virtual Bounds WorldBounds() => ToWorld(LocalShape(), BoundsSpace());

        /// <summary>The transform whose space the local bounds are in.</summary>
        internal virtual Transform BoundsSpace() => transform;

        /// <summary>The box around the eight corners of a local box moved into world space.</summary>
        internal static Bounds ToWorld(Bounds local, Transform space)
        {
            Vector3 min = local.min, max = local.max;
            Vector3 low = Vector3.zero, high = Vector3.zero;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = space.TransformPoint(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z));
                low = corner == 0 ? point : Vector3.Min(low, point);
                high = corner == 0 ? point : Vector3.Max(high, point);
            }
            return new Bounds((low + high) * 0.5f, high - low);
        }

        /// <summary>The box around a set of points, grown by a margin on every side.</summary>
        internal static Bounds Around(IList<Vector3> points, float margin, Vector3 fallback)
        {
            if (points.Count == 0) return new Bounds(fallback, Vector3.zero);
            Vector3 low = points[0], high = points[0];
            foreach (Vector3 point in points)
            {
                low = Vector3.Min(low, point);
                high = Vector3.Max(high, point);
            }
            var grow = Vector3.one * margin;
            return new Bounds((low + high) * 0.5f, high - low + grow * 2f);
        }

        private void SetSlot(Material value, bool owned)
        {
            var replacement = materialArray.Length > 0 ? (Material[])materialArray.Clone() : new Material[1];
            var flags = ownedArray.Length > 0 ? (bool[])ownedArray.Clone() : new bool[1];
            replacement[0] = value;
            flags[0] = owned;
            materialArray = replacement;
            ownedArray = flags;
        }

        private void Own(int index)
        {
            Material source = materialArray[index];
            var copy = new Material(source) { name = source.name + " (Instance)" };
            var replacement = (Material[])materialArray.Clone();
            var flags = (bool[])ownedArray.Clone();
            replacement[index] = copy;
            flags[index] = true;
            materialArray = replacement;
            ownedArray = flags;
        }

        private void SetBlock(int slot, MaterialPropertyBlock properties)
        {
            var replacement = new MaterialPropertyBlock[System.Math.Max(blocks.Length, slot + 1)];
            blocks.CopyTo(replacement, 0);
            if (properties == null) replacement[slot] = null;
            else
            {
                replacement[slot] = new MaterialPropertyBlock();
                properties.CopyTo(replacement[slot]);
            }
            blocks = replacement;
        }

        private void GetBlock(int slot, MaterialPropertyBlock dest)
        {
            if (slot < blocks.Length && blocks[slot] != null) blocks[slot].CopyTo(dest);
            else dest.Clear();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>The mesh of the MeshFilter beside it, or the text of a TextMesh beside it.</summary>
        internal override Bounds LocalShape()
        {
            var filter = gameObject.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) return filter.sharedMesh.bounds;
            var text = gameObject.GetComponent<TextMesh>();
            if (text != null) return text.LocalTextBounds();
            return default(Bounds);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] blendWeights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds LocalShape() => sharedMesh != null ? sharedMesh.bounds : default(Bounds);

        internal override Transform BoundsSpace() => rootBone != null ? rootBone : transform;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < blendWeights.Length ? blendWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            var replacement = new float[System.Math.Max(blendWeights.Length, index + 1)];
            blendWeights.CopyTo(replacement, 0);
            replacement[index] = value;
            blendWeights = replacement;
        }

        /// <summary>
        /// The skinned pose in this renderer's space: each vertex is moved by its bones' current
        /// transforms times their bind poses. Without useScale the renderer's scale is left out.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            if (mesh == null || sharedMesh == null) return;
            sharedMesh.CopyInto(mesh);
            Vector3[] source = sharedMesh.VertexData, sourceNormals = sharedMesh.NormalData;
            BoneWeight[] weights = sharedMesh.BoneWeightData;
            Matrix4x4[] bindposes = sharedMesh.BindposeData;
            Transform[] boneArray = bones;
            if (boneArray == null || weights.Length != source.Length || bindposes.Length == 0) return;
            Matrix4x4 toLocal = useScale
                ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4[boneArray.Length];
            for (int i = 0; i < boneArray.Length; i++)
                skin[i] = boneArray[i] != null && i < bindposes.Length ? toLocal * boneArray[i].localToWorldMatrix * bindposes[i] : Matrix4x4.identity;
            var positions = new Vector3[source.Length];
            var directions = new Vector3[sourceNormals.Length];
            for (int v = 0; v < source.Length; v++)
            {
                BoneWeight w = weights[v];
                Vector3 position = Vector3.zero, normal = Vector3.zero;
                Add(w.boneIndex0, w.weight0);
                Add(w.boneIndex1, w.weight1);
                Add(w.boneIndex2, w.weight2);
                Add(w.boneIndex3, w.weight3);
                positions[v] = position;
                if (v < directions.Length) directions[v] = normal.normalized;

                void Add(int bone, float weight)
                {
                    if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                    position += skin[bone].MultiplyPoint3x4(source[v]) * weight;
                    if (v < sourceNormals.Length) normal += skin[bone].MultiplyVector(sourceNormals[v]) * weight;
                }
            }
            mesh.SetVertexData(positions, directions);
            mesh.RecalculateBounds();
        }
    }
}
