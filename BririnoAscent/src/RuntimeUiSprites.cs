/*
 * Lazily builds one sprite covering Unity's built-in white texture, centred pivot, hidden and
 * never saved, and caches it for solid UI fills.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class RuntimeUiSprites
    {
        private static Sprite solid;
        public static Sprite Solid
        {
            get
            {
                if (solid != null) return solid;
                var texture = Texture2D.whiteTexture;
                solid = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(.5f, .5f));
                solid.name = "Ascent Solid UI"; solid.hideFlags = HideFlags.HideAndDontSave;
                return solid;
            }
        }
    }
}
