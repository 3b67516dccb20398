// Stand-in for UnityEngine.Rendering (Unity engine: graphics settings, render pipeline asset), written from the game's calls.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        // The project renders with the Universal pipeline, so its asset is the default one.
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = new Universal.UniversalRenderPipelineAsset();
    }

    public static class OnDemandRendering
    {
        public static int renderFrameInterval { get; set; } = 1;
    }
}
