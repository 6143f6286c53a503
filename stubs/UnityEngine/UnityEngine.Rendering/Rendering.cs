// Stand-in for the Unity engine (UnityEngine.Rendering): render pipeline settings and events; nothing is drawn.
using System;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    /// <summary>The scriptable render context handed to camera callbacks; carries nothing here.</summary>
    public struct ScriptableRenderContext
    {
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        private static RenderPipelineAsset pipeline;
        private static bool pipelineMade;

        // The project renders with URP, so the pipeline asset exists from the start.
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (!pipelineMade)
                {
                    pipelineMade = true;
                    pipeline = ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>();
                }
                return pipeline;
            }
        }
    }

    /// <summary>Camera rendering callbacks; no camera renders headless, so they are only kept.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    /// <summary>A post-processing volume: keeps its profile and blend settings.</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
    }
}
