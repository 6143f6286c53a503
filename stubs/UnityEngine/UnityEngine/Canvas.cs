// Stand-in for the Unity engine (UnityEngine.UIModule): Canvas, CanvasGroup and CanvasRenderer; a screen-space root canvas spans the screen divided by its scale factor.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        private static readonly List<Canvas> canvases = new List<Canvas>();

        private RenderMode renderModeValue = RenderMode.ScreenSpaceOverlay;
        private float scaleFactorValue = 1f;
        // The screen size and scale the root rect was last driven for; until one changes, a rect set by script stays.
        private Vector2 drivenScreen;
        private float drivenScale = -1f;

        public Canvas()
        {
            canvases.Add(this);
            CanvasUpdateRegistry.Hook();
            UpdateRootRect();
        }

        /// <summary>Before the canvases' layout and meshes are brought up to date (each frame and in ForceUpdateCanvases).</summary>
        public static event WillRenderCanvases preWillRenderCanvases;

        public RenderMode renderMode
        {
            get => renderModeValue;
            set
            {
                renderModeValue = value;
                UpdateRootRect();
            }
        }

        public Camera worldCamera { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>Screen pixels per canvas unit; set by a CanvasScaler on root canvases, or by hand.</summary>
        public float scaleFactor
        {
            get => IsRoot ? scaleFactorValue : Root.scaleFactor;
            set
            {
                scaleFactorValue = value <= 0f ? 1f : value;
                UpdateRootRect();
            }
        }

        internal bool IsRoot
        {
            get
            {
                var p = transform != null ? transform.parent : null;
                return (object)p == null || (object)p.GetComponentInParent<Canvas>(true) == null;
            }
        }

        internal Canvas Root
        {
            get
            {
                var root = this;
                for (var t = transform.parent; (object)t != null; t = t.parent)
                {
                    var found = t.GetComponent<Canvas>();
                    if ((object)found != null)
                    {
                        root = found;
                    }
                }
                return root;
            }
        }

        public Vector2 renderingDisplaySize => new Vector2(Screen.width, Screen.height);

        /// <summary>The screen area the canvas draws to, in pixels.</summary>
        public Rect pixelRect
        {
            get
            {
                var root = Root;
                if (root.renderMode == RenderMode.ScreenSpaceCamera && (object)root.worldCamera != null && root.worldCamera)
                {
                    return root.worldCamera.pixelRect;
                }
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }

        /// <summary>Brings every canvas's layout and meshes up to date now.</summary>
        public static void ForceUpdateCanvases() => CanvasUpdateRegistry.PerformUpdate();

        /// <summary>Calls each pre-render handler; one that throws is logged and the others still run.</summary>
        internal static void SendPreWillRenderCanvases()
        {
            if (preWillRenderCanvases == null)
            {
                return;
            }
            foreach (WillRenderCanvases handler in preWillRenderCanvases.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>The live root canvases, oldest first.</summary>
        internal static List<Canvas> LiveRoots()
        {
            canvases.RemoveAll(c => c.isDestroyed);
            return canvases.FindAll(c => c.isActiveAndEnabled && c.IsRoot);
        }

        /// <summary>A screen-space root canvas covers the screen: its size is the screen divided by the scale factor (set again when the screen or scale changes).</summary>
        internal void UpdateRootRect()
        {
            if (isDestroyed || renderModeValue == RenderMode.WorldSpace || !(transform is RectTransform rt) || !IsRoot)
            {
                drivenScale = -1f;
                return;
            }
            var scale = scaleFactorValue;
            var screen = new Vector2(Screen.width, Screen.height);
            if (drivenScale == scale && drivenScreen.x == screen.x && drivenScreen.y == screen.y)
            {
                return;
            }
            drivenScale = scale;
            drivenScreen = screen;
            if (rt.anchorMin != Vector2.zero)
            {
                rt.anchorMin = Vector2.zero;
            }
            if (rt.anchorMax != Vector2.zero)
            {
                rt.anchorMax = Vector2.zero;
            }
            if (rt.pivot != new Vector2(0.5f, 0.5f))
            {
                rt.pivot = new Vector2(0.5f, 0.5f);
            }
            if (rt.localScale != new Vector3(scale, scale, scale))
            {
                rt.localScale = new Vector3(scale, scale, scale);
            }
            if (rt.localRotation != Quaternion.identity)
            {
                rt.localRotation = Quaternion.identity;
            }
            var size = screen / scale;
            if (rt.sizeDelta != size)
            {
                rt.sizeDelta = size;
            }
            var center = screen * 0.5f;
            if (rt.anchoredPosition != center)
            {
                rt.anchoredPosition = center;
            }
        }
    }

    /// <summary>Alpha and the interactable / raycast switches that apply to everything below it.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        /// <summary>False when an active group on go or above it is not interactable.</summary>
        internal static bool AllowsInteraction(GameObject go)
        {
            for (var t = go.transform; (object)t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (group.isActiveAndEnabled && !group.interactable)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>Holds the mesh, color and alpha a Graphic submitted; nothing is drawn.</summary>
    public sealed class CanvasRenderer : Component
    {
        private Mesh mesh;
        private Color color = Color.white;

        public bool cull { get; set; }

        public Mesh GetMesh() => mesh;

        public void SetMesh(Mesh value) => mesh = value;

        public void Clear()
        {
            if ((object)mesh != null)
            {
                mesh.Clear();
            }
        }

        public Color GetColor() => color;

        public void SetColor(Color value) => color = value;

        public float GetAlpha() => color.a;

        public void SetAlpha(float value) => color.a = value;
    }
}
