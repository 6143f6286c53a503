// Stand-in for the Unity engine (UnityEngine.UI): CanvasScaler, which sets its canvas's scale factor from the screen size; GraphicRaycaster and RectMask2D as holders.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2,
        }

        private ScaleMode mode = ScaleMode.ConstantPixelSize;
        private float constantScale = 1f;
        private Vector2 reference = new Vector2(800f, 600f);
        private float match;

        public ScaleMode uiScaleMode
        {
            get => mode;
            set
            {
                mode = value;
                Apply();
            }
        }

        public float scaleFactor
        {
            get => constantScale;
            set
            {
                constantScale = value;
                Apply();
            }
        }

        public Vector2 referenceResolution
        {
            get => reference;
            set
            {
                reference = value;
                Apply();
            }
        }

        /// <summary>0 follows the width, 1 the height, in between a blend (in log space) of both.</summary>
        public float matchWidthOrHeight
        {
            get => match;
            set
            {
                match = value;
                Apply();
            }
        }

        /// <summary>A changed setting takes effect at once while enabled (and again each frame).</summary>
        private void Apply()
        {
            if (isActiveAndEnabled)
            {
                Handle();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected virtual void Update() => Handle();

        /// <summary>Sets the root canvas's scale factor for the current screen.</summary>
        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if ((object)canvas == null || !canvas.IsRoot || canvas.renderMode == RenderMode.WorldSpace)
            {
                return;
            }
            var scale = scaleFactor;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize && referenceResolution.x > 0f && referenceResolution.y > 0f)
            {
                var logWidth = Mathf.Log(Screen.width / referenceResolution.x, 2f);
                var logHeight = Mathf.Log(Screen.height / referenceResolution.y, 2f);
                scale = Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, Mathf.Clamp01(matchWidthOrHeight)));
            }
            if (canvas.scaleFactor != scale)
            {
                canvas.scaleFactor = scale;
            }
        }
    }

    /// <summary>Marks a canvas as taking pointer input; no pointer is simulated here, so it only holds the place.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }

    /// <summary>Clips the graphics below it to its rect (a data holder: nothing is drawn).</summary>
    public class RectMask2D : UIBehaviour
    {
    }
}
