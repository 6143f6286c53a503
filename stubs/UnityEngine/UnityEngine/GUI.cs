// Stand-in for the Unity engine (UnityEngine.IMGUIModule): the immediate-mode GUI calls, which draw nothing headless.
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, string text)
        {
        }

        /// <summary>No pointer reaches an undrawn toggle, so it keeps the value it is given.</summary>
        public static bool Toggle(Rect position, bool value, string text) => value;
    }
}
