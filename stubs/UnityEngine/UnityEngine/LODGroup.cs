// Stand-in for the Unity engine (UnityEngine.CoreModule): LOD groups keep their levels; nothing is culled.
namespace UnityEngine
{
    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] levels = new LOD[0];
        private int forced = -1;

        public bool enabled { get; set; } = true;
        public int lodCount => levels.Length;

        /// <summary>The group's largest side, in its own space.</summary>
        public float size { get; set; } = 1f;

        /// <summary>The middle of the group, in its own space.</summary>
        public Vector3 localReferencePoint { get; set; }

        public LOD[] GetLODs() => (LOD[])levels.Clone();

        public void SetLODs(LOD[] lods)
        {
            levels = lods != null ? (LOD[])lods.Clone() : new LOD[0];
        }

        /// <summary>Forces one level (-1 lets the distance choose again).</summary>
        public void ForceLOD(int index)
        {
            forced = index;
        }

        /// <summary>Fits size and reference point round every level's renderers.</summary>
        public void RecalculateBounds()
        {
            bool any = false;
            var box = new Bounds();
            foreach (LOD level in levels)
            {
                if (level.renderers == null) continue;
                foreach (Renderer renderer in level.renderers)
                {
                    if (renderer == null) continue;
                    if (!any) box = renderer.bounds;
                    else box.Encapsulate(renderer.bounds);
                    any = true;
                }
            }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(box.center);
            Vector3 scale = transform.lossyScale;
            float largestScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            float largestSide = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
            size = largestScale > 0f ? largestSide / largestScale : largestSide;
        }
    }
}
