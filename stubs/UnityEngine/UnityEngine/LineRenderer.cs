// Stand-in for the Unity engine (UnityEngine.CoreModule): line and trail renderers keep their points and settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    /// <summary>
    /// The width of a line or trail: widthMultiplier times widthCurve (1 all along without a
    /// curve); setting startWidth or endWidth makes the curve a straight line between the two
    /// and the multiplier 1.
    /// </summary>
    internal static class LineWidth
    {
        public static float At(AnimationCurve curve, float multiplier, float t) => multiplier * (curve != null ? curve.Evaluate(t) : 1f);

        public static AnimationCurve Between(float start, float end) => AnimationCurve.Linear(0f, start, 1f, end);

        public static float Widest(AnimationCurve curve, float multiplier)
        {
            float widest = 0f;
            for (int i = 0; i <= 8; i++) widest = Mathf.Max(widest, Mathf.Abs(At(curve, multiplier, i / 8f)));
            return widest;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private AnimationCurve curve;
        private Vector3[] points = new Vector3[0];

        public float widthMultiplier { get; set; } = 1f;
        /// <summary>
        /// When a curve has been set, this returns that same instance, so changing its keys changes
        /// the line at once. Unity hands back a copy, which must be assigned back before the line
        /// changes.
        /// </summary>
        public AnimationCurve widthCurve { get => curve ?? LineWidth.Between(1f, 1f); set => curve = value; }
        public float startWidth { get => LineWidth.At(curve, widthMultiplier, 0f); set => SetWidths(value, endWidth); }
        public float endWidth { get => LineWidth.At(curve, widthMultiplier, 1f); set => SetWidths(startWidth, value); }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }

        public int positionCount
        {
            get => points.Length;
            set
            {
                var resized = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(points, resized, Mathf.Min(points.Length, resized.Length));
                points = resized;
            }
        }

        /// <summary>
        /// An index outside 0 to positionCount - 1 throws IndexOutOfRangeException here, whereas
        /// Unity logs an out-of-bounds error and leaves the points as they are. GetPosition below
        /// throws the same way.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => points[index] = position;

        public Vector3 GetPosition(int index) => points[index];

        public void SetPositions(Vector3[] positions) =>
            System.Array.Copy(positions, points, Mathf.Min(positions.Length, points.Length));

        public int GetPositions(Vector3[] positions)
        {
            int count = Mathf.Min(positions.Length, points.Length);
            System.Array.Copy(points, positions, count);
            return count;
        }

        internal override Bounds WorldBounds()
        {
            var world = new List<Vector3>(points.Length);
            foreach (Vector3 point in points) world.Add(useWorldSpace ? point : transform.TransformPoint(point));
            return Around(world, LineWidth.Widest(curve, widthMultiplier) * 0.5f, transform.position);
        }

        private void SetWidths(float start, float end)
        {
            curve = LineWidth.Between(start, end);
            widthMultiplier = 1f;
        }
    }

    /// <summary>
    /// A trail: while emitting, each rendered frame adds the object's position once it has moved
    /// minVertexDistance, and points older than time fall away.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
        private static readonly List<TrailRenderer> trails = new List<TrailRenderer>();
        private AnimationCurve curve;
        private Vector3[] points = new Vector3[0];
        private float[] stamps = new float[0];

        static TrailRenderer()
        {
            EngineLoop.AfterLateUpdate += () => SampleAll(Time.time);
        }

        public TrailRenderer()
        {
            trails.Add(this);
        }

        public float widthMultiplier { get; set; } = 1f;
        /// <summary>
        /// As in LineRenderer, a curve that has been set comes back as the same instance rather
        /// than the copy Unity returns.
        /// </summary>
        public AnimationCurve widthCurve { get => curve ?? LineWidth.Between(1f, 1f); set => curve = value; }
        public float startWidth { get => LineWidth.At(curve, widthMultiplier, 0f); set => SetWidths(value, endWidth); }
        public float endWidth { get => LineWidth.At(curve, widthMultiplier, 1f); set => SetWidths(startWidth, value); }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;

        public int positionCount => points.Length;

        public int GetPositions(Vector3[] positions)
        {
            int count = Mathf.Min(positions.Length, points.Length);
            System.Array.Copy(points, positions, count);
            return count;
        }

        public void Clear()
        {
            points = new Vector3[0];
            stamps = new float[0];
        }

        internal override Bounds WorldBounds() => Around(points, LineWidth.Widest(curve, widthMultiplier) * 0.5f, transform.position);

        private void SetWidths(float start, float end)
        {
            curve = LineWidth.Between(start, end);
            widthMultiplier = 1f;
        }

        /// <summary>Once a frame, after LateUpdate (when Unity renders), every trail samples its object.</summary>
        private static void SampleAll(float now)
        {
            trails.RemoveAll(trail => trail == null);
            foreach (TrailRenderer trail in trails.ToArray()) trail.Sample(now);
        }

        private void Sample(float now)
        {
            var keptPoints = new List<Vector3>();
            var keptStamps = new List<float>();
            for (int i = 0; i < points.Length; i++)
            {
                if (now - stamps[i] > time) continue;
                keptPoints.Add(points[i]);
                keptStamps.Add(stamps[i]);
            }
            if (enabled && emitting && gameObject.activeInHierarchy)
            {
                Vector3 here = transform.position;
                if (keptPoints.Count == 0 || Vector3.Distance(keptPoints[keptPoints.Count - 1], here) >= minVertexDistance)
                {
                    keptPoints.Add(here);
                    keptStamps.Add(now);
                }
            }
            bool emptied = points.Length > 0 && keptPoints.Count == 0;
            points = keptPoints.ToArray();
            stamps = keptStamps.ToArray();
            if (autodestruct && emptied) Destroy(gameObject);
        }
    }
}
