// Stand-in for the Unity engine (UnityEngine.Animations): the game only imports the namespace.
namespace UnityEngine.Animations
{
    [System.Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }
}
