// Stand-in for the Unity engine (UnityEngine.CoreModule): cameras keep their settings; the projection math is real.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    /// <summary>
    /// A camera: position and rotation come from its Transform, the view from its perspective or
    /// orthographic settings, and the pixel size from its target texture or the Screen.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();
        private float aspectOverride = -1f;

        public Camera()
        {
            cameras.Add(this);
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;

        /// <summary>The normalized viewport rectangle on the target.</summary>
        internal Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Live())
                    if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera") return camera;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var result = new List<Camera>();
                foreach (Camera camera in Live())
                    if (camera.isActiveAndEnabled) result.Add(camera);
                return result.ToArray();
            }
        }

        public Rect pixelRect
        {
            get
            {
                float width = targetTexture != null ? targetTexture.width : Screen.width;
                float height = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                return new Rect(r.x * width, r.y * height, r.width * width, r.height * height);
            }
        }

        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        /// <summary>Width over height of the pixel rectangle unless the code set it.</summary>
        public float aspect
        {
            get
            {
                if (aspectOverride > 0f) return aspectOverride;
                Rect pixels = pixelRect;
                return pixels.height > 0f ? pixels.width / pixels.height : 1f;
            }
            set { aspectOverride = value; }
        }

        /// <summary>Camera space to world: camera space looks down -z, as in OpenGL.</summary>
        public Matrix4x4 cameraToWorldMatrix =>
            Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one) * Matrix4x4.Scale(new Vector3(1f, 1f, -1f));

        /// <summary>Renders nothing: there is no drawing headless.</summary>
        public void Render()
        {
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * view.z;
            float halfWidth = halfHeight * aspect;
            return new Vector3(view.x / (2f * halfWidth) + 0.5f, view.y / (2f * halfHeight) + 0.5f, view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + viewport.x * pixels.width, pixels.y + viewport.y * pixels.height, viewport.z);
        }

        /// <summary>z is the distance in front of the camera, in world units.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * position.z;
            float halfWidth = halfHeight * aspect;
            var view = new Vector3((position.x - 0.5f) * 2f * halfWidth, (position.y - 0.5f) * 2f * halfHeight, position.z);
            return transform.position + transform.rotation * view;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewport(position));
        }

        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.rotation * Vector3.forward : origin - transform.position;
            return new Ray(origin, direction);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewport(position));
        }

        private Vector3 ScreenToViewport(Vector3 position)
        {
            Rect pixels = pixelRect;
            return new Vector3(
                pixels.width != 0f ? (position.x - pixels.x) / pixels.width : 0f,
                pixels.height != 0f ? (position.y - pixels.y) / pixels.height : 0f,
                position.z);
        }

        /// <summary>True when some part of the world box lies inside this camera's view.</summary>
        internal bool Sees(Bounds bounds, int layer)
        {
            if (!isActiveAndEnabled || (cullingMask & (1 << layer)) == 0) return false;
            Vector3 min = bounds.min, max = bounds.max;
            bool allLeft = true, allRight = true, allBelow = true, allAbove = true, allNear = true, allFar = true;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z);
                Vector3 view = Quaternion.Inverse(transform.rotation) * (point - transform.position);
                float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * view.z;
                float halfWidth = halfHeight * aspect;
                if (view.z >= nearClipPlane) allNear = false;
                if (view.z <= farClipPlane) allFar = false;
                if (view.x >= -Mathf.Abs(halfWidth)) allLeft = false;
                if (view.x <= Mathf.Abs(halfWidth)) allRight = false;
                if (view.y >= -Mathf.Abs(halfHeight)) allBelow = false;
                if (view.y <= Mathf.Abs(halfHeight)) allAbove = false;
            }
            return !(allLeft || allRight || allBelow || allAbove || allNear || allFar);
        }

        internal static List<Camera> Live()
        {
            cameras.RemoveAll(camera => camera == null);
            return new List<Camera>(cameras);
        }
    }
}
