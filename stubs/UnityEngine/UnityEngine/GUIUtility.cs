// Stand-in for the Unity engine (UnityEngine.IMGUIModule): GUIUtility's clipboard, kept in the process.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
