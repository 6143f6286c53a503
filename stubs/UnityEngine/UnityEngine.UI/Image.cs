// Stand-in for the Unity engine (UnityEngine.UI): Image (a sprite quad, filled horizontally or vertically by fillAmount) and RawImage (a texture quad).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4,
        }

        public enum OriginHorizontal
        {
            Left = 0,
            Right = 1,
        }

        private Sprite spriteValue;
        private Type typeValue = Type.Simple;
        private float fillAmountValue = 1f;
        private FillMethod fillMethodValue = FillMethod.Radial360;
        private int fillOriginValue;

        /// <summary>
        /// Stored only to mark the mesh dirty: neither the mesh nor mainTexture reads it here, so
        /// the image draws the white texture over UVs 0 to 1, unlike Unity, which draws the
        /// sprite's texture and its region.
        /// </summary>
        public Sprite sprite
        {
            get => spriteValue;
            set
            {
                spriteValue = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get => typeValue;
            set
            {
                typeValue = value;
                SetVerticesDirty();
            }
        }

        public float fillAmount
        {
            get => fillAmountValue;
            set
            {
                var clamped = Mathf.Clamp01(value);
                if (fillAmountValue == clamped)
                {
                    return;
                }
                fillAmountValue = clamped;
                SetVerticesDirty();
            }
        }

        public FillMethod fillMethod
        {
            get => fillMethodValue;
            set
            {
                fillMethodValue = value;
                SetVerticesDirty();
            }
        }

        /// <summary>Where the fill starts: for horizontal fills 0 is the left, for vertical fills 0 is the bottom.</summary>
        public int fillOrigin
        {
            get => fillOriginValue;
            set
            {
                fillOriginValue = value;
                SetVerticesDirty();
            }
        }

        /// <summary>The rect, or for a filled image the filled part of it (radial fills keep the whole rect while any is filled).</summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
            var r = GetPixelAdjustedRect();
            var uv = new Rect(0f, 0f, 1f, 1f);
            // Sliced and Tiled draw one plain quad here, as Simple does, unlike Unity, which
            // slices or tiles by the sprite's borders.
            if (typeValue == Type.Filled)
            {
                if (fillAmountValue <= 0f)
                {
                    return;
                }
                if (fillMethodValue == FillMethod.Horizontal || fillMethodValue == FillMethod.Vertical)
                {
                    var axis = fillMethodValue == FillMethod.Horizontal ? 0 : 1;
                    var min = r.min;
                    var max = r.max;
                    var uvMin = uv.min;
                    var uvMax = uv.max;
                    if (fillOriginValue == 0)
                    {
                        max[axis] = min[axis] + r.size[axis] * fillAmountValue;
                        uvMax[axis] = fillAmountValue;
                    }
                    else
                    {
                        min[axis] = max[axis] - r.size[axis] * fillAmountValue;
                        uvMin[axis] = 1f - fillAmountValue;
                    }
                    r = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                    uv = Rect.MinMaxRect(uvMin.x, uvMin.y, uvMax.x, uvMax.y);
                }
            }
            AddQuad(toFill, r, uv, color);
        }
    }

    public class RawImage : MaskableGraphic
    {
        private Texture textureValue;

        public Texture texture
        {
            get => textureValue;
            set
            {
                if (textureValue == value)
                {
                    return;
                }
                textureValue = value;
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture => (object)textureValue != null && textureValue ? textureValue : base.mainTexture;
    }
}
