// Stand-in for the Unity engine (UnityEngine.Rendering.UI): the game only imports the namespace.
namespace UnityEngine.Rendering.UI
{
    public class DebugUIHandlerCanvas : MonoBehaviour
    {
    }
}
