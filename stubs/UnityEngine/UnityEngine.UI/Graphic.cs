// Stand-in for the Unity engine (UnityEngine.UI): Graphic and its mesh rebuild, VertexHelper, and CanvasUpdateRegistry (the per-frame canvas update).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A UI element that builds a mesh for its rect. Marked dirty, it is rebuilt (OnPopulateMesh, then the
    /// mesh modifiers on its GameObject) at the end of the frame or in Canvas.ForceUpdateCanvases, and the
    /// mesh goes to its CanvasRenderer. A change of its rect size or of the canvas scale marks it dirty too.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static readonly VertexHelper sharedHelper = new VertexHelper();
        internal static readonly List<Graphic> live = new List<Graphic>();

        [SerializeField]
        private Color m_Color = Color.white;

        private Mesh mesh;
        private bool verticesDirty = true;
        private Vector2 builtSize = new Vector2(float.NaN, float.NaN);
        private float builtScale = float.NaN;

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value)
                {
                    return;
                }
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest active and enabled Canvas above (or on) this object.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; (object)t != null; t = t.parent)
                {
                    foreach (var found in t.GetComponents<Canvas>())
                    {
                        if (found.isActiveAndEnabled)
                        {
                            return found;
                        }
                    }
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                var found = GetComponent<CanvasRenderer>();
                return (object)found != null ? found : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        /// <summary>The draw order in its canvas (graphics later in the hierarchy draw on top); -1 when not drawn.</summary>
        public int depth
        {
            get
            {
                var c = canvas;
                if ((object)c == null || !IsActive())
                {
                    return -1;
                }
                var index = 0;
                return DrawIndex(c.transform, ref index);
            }
        }

        private int DrawIndex(Transform node, ref int index)
        {
            foreach (var graphic in node.GetComponents<Graphic>())
            {
                if (graphic.IsActive())
                {
                    if (graphic == this)
                    {
                        return index;
                    }
                    index++;
                }
            }
            for (var i = 0; i < node.childCount; i++)
            {
                var child = node.GetChild(i);
                if (!child.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var found = DrawIndex(child, ref index);
                if (found >= 0)
                {
                    return found;
                }
            }
            return -1;
        }

        public virtual void SetAllDirty() => SetVerticesDirty();

        public virtual void SetVerticesDirty() => verticesDirty = true;

        /// <summary>The rect snapped to the pixel grid; no snapping here (canvases are not pixel perfect).</summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        public Vector2 PixelAdjustPoint(Vector2 point) => point;

        /// <summary>Fills the helper with the mesh of this graphic: by default a quad over the rect in its color.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            vh.Clear();
            AddQuad(vh, r, new Rect(0f, 0f, 1f, 1f), color);
        }

        internal static void AddQuad(VertexHelper vh, Rect r, Rect uv, Color32 color)
        {
            var start = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), color, new Vector4(uv.xMin, uv.yMin, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), color, new Vector4(uv.xMin, uv.yMax, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), color, new Vector4(uv.xMax, uv.yMax, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), color, new Vector4(uv.xMax, uv.yMin, 0f, 0f));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            CanvasUpdateRegistry.Hook();
            if (!live.Contains(this))
            {
                live.Add(this);
            }
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            live.Remove(this);
            if (TryGetComponent<CanvasRenderer>(out var renderer))
            {
                renderer.Clear();
            }
            verticesDirty = true;
            base.OnDisable();
        }

        /// <summary>Whether the canvas update must rebuild the mesh: marked dirty, or the rect size or canvas scale changed.</summary>
        internal bool NeedsRebuild()
        {
            if (verticesDirty)
            {
                return true;
            }
            var rt = rectTransform;
            var c = canvas;
            return ((object)rt != null && rt.rect.size != builtSize) || ((object)c != null && c.scaleFactor != builtScale);
        }

        /// <summary>Builds the mesh: OnPopulateMesh, then each enabled mesh modifier, into the CanvasRenderer's mesh.</summary>
        internal void Rebuild()
        {
            verticesDirty = false;
            var rt = rectTransform;
            var c = canvas;
            builtSize = (object)rt != null ? rt.rect.size : Vector2.zero;
            builtScale = (object)c != null ? c.scaleFactor : 1f;
            var renderer = canvasRenderer;
            if (renderer.cull)
            {
                return;
            }
            if (builtSize.x >= 0f && builtSize.y >= 0f)
            {
                OnPopulateMesh(sharedHelper);
            }
            else
            {
                sharedHelper.Clear();
            }
            foreach (var modifier in GetComponents<BaseMeshEffect>())
            {
                if (modifier.isActiveAndEnabled)
                {
                    modifier.ModifyMesh(sharedHelper);
                }
            }
            mesh ??= new Mesh { name = "UI Mesh" };
            sharedHelper.FillMesh(mesh);
            renderer.SetMesh(mesh);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Vertices and triangles of a UI mesh being built.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }

        /// <summary>Adds four vertices and the two triangles 0-1-2 and 2-3-0 between them.</summary>
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            var start = vertices.Count;
            for (var i = 0; i < 4; i++)
            {
                vertices.Add(verts[i]);
            }
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        internal List<UIVertex> Vertices => vertices;

        internal List<int> Indices => indices;

        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            var positions = new Vector3[vertices.Count];
            var colors = new Color32[vertices.Count];
            var uvs = new Vector2[vertices.Count];
            for (var i = 0; i < vertices.Count; i++)
            {
                positions[i] = vertices[i].position;
                colors[i] = vertices[i].color;
                uvs[i] = new Vector2(vertices[i].uv0.x, vertices[i].uv0.y);
            }
            mesh.vertices = positions;
            mesh.colors32 = colors;
            mesh.uv = uvs;
            mesh.triangles = indices.ToArray();
            mesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// The canvas update: the root canvases take the screen's size, every RectTransform under them is
    /// realigned, then the dirty graphics are rebuilt. Runs after LateUpdate each frame and in
    /// Canvas.ForceUpdateCanvases.
    /// </summary>
    public class CanvasUpdateRegistry
    {
        private static bool hooked;
        private static bool updating;
        private static bool rebuildingLayout;
        private static bool rebuildingGraphics;

        private CanvasUpdateRegistry()
        {
        }

        public static bool IsRebuildingLayout() => rebuildingLayout;

        public static bool IsRebuildingGraphics() => rebuildingGraphics;

        internal static void Hook()
        {
            if (!hooked)
            {
                hooked = true;
                EngineLoop.AfterLateUpdate += PerformUpdate;
            }
        }

        internal static void PerformUpdate()
        {
            if (updating)
            {
                return;
            }
            updating = true;
            try
            {
                Canvas.SendPreWillRenderCanvases();
                rebuildingLayout = true;
                foreach (var root in Canvas.LiveRoots())
                {
                    root.UpdateRootRect();
                    if (root.transform is RectTransform rt)
                    {
                        rt.RefreshTree();
                    }
                }
                rebuildingLayout = false;
                rebuildingGraphics = true;
                Graphic.live.RemoveAll(g => g.isDestroyed);
                foreach (var graphic in Graphic.live.ToArray())
                {
                    if (graphic.IsActive() && graphic.NeedsRebuild())
                    {
                        try
                        {
                            graphic.Rebuild();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e, graphic);
                        }
                    }
                }
            }
            finally
            {
                rebuildingLayout = false;
                rebuildingGraphics = false;
                updating = false;
            }
        }
    }
}
