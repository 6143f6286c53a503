// Stand-in for the Unity engine (UnityEngine.Rendering.RenderGraphModule): the game only imports the namespace.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public class RenderGraph
    {
    }
}
