// Stand-in for the Unity engine (UnityEngine.UI): the mesh effects Shadow and Outline, which add offset copies of a graphic's mesh in the effect color behind it.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A component that changes the mesh of the Graphic on its GameObject after it is populated.</summary>
    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);

        protected override void OnEnable()
        {
            base.OnEnable();
            MarkGraphic();
        }

        protected override void OnDisable()
        {
            MarkGraphic();
            base.OnDisable();
        }

        protected void MarkGraphic()
        {
            var target = graphic;
            if ((object)target != null)
            {
                target.SetVerticesDirty();
            }
        }
    }

    public class Shadow : BaseMeshEffect
    {
        private Color effectColorValue = new Color(0f, 0f, 0f, 0.5f);
        private Vector2 effectDistanceValue = new Vector2(1f, -1f);
        private bool useGraphicAlphaValue = true;

        public Color effectColor
        {
            get => effectColorValue;
            set
            {
                effectColorValue = value;
                MarkGraphic();
            }
        }

        public Vector2 effectDistance
        {
            get => effectDistanceValue;
            set
            {
                effectDistanceValue = value;
                MarkGraphic();
            }
        }

        /// <summary>The copies' alpha is the effect alpha times the vertex alpha.</summary>
        public bool useGraphicAlpha
        {
            get => useGraphicAlphaValue;
            set
            {
                useGraphicAlphaValue = value;
                MarkGraphic();
            }
        }

        protected virtual IEnumerable<Vector2> Offsets()
        {
            yield return effectDistanceValue;
        }

        /// <summary>Puts one copy per offset before the original vertices, so they are drawn behind.</summary>
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive())
            {
                return;
            }
            var vertices = vh.Vertices;
            var indices = vh.Indices;
            var original = vertices.ToArray();
            var originalIndices = indices.ToArray();
            vertices.Clear();
            indices.Clear();
            foreach (var offset in Offsets())
            {
                AddCopy(vertices, indices, original, originalIndices, offset, true);
            }
            AddCopy(vertices, indices, original, originalIndices, Vector2.zero, false);
        }

        private void AddCopy(List<UIVertex> vertices, List<int> indices, UIVertex[] source, int[] sourceIndices, Vector2 offset, bool tint)
        {
            var start = vertices.Count;
            foreach (var vertex in source)
            {
                var copy = vertex;
                if (tint)
                {
                    copy.position += new Vector3(offset.x, offset.y, 0f);
                    Color32 color = effectColorValue;
                    if (useGraphicAlphaValue)
                    {
                        color.a = (byte)(color.a * vertex.color.a / 255);
                    }
                    copy.color = color;
                }
                vertices.Add(copy);
            }
            foreach (var index in sourceIndices)
            {
                indices.Add(start + index);
            }
        }
    }

    /// <summary>A shadow in four directions: (±x, ±y) of the effect distance.</summary>
    public class Outline : Shadow
    {
        protected override IEnumerable<Vector2> Offsets()
        {
            var d = effectDistance;
            yield return new Vector2(d.x, d.y);
            yield return new Vector2(d.x, -d.y);
            yield return new Vector2(-d.x, d.y);
            yield return new Vector2(-d.x, -d.y);
        }
    }
}
