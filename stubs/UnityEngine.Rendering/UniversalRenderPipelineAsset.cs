// Stand-in for UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset (Unity URP package), written from the game's calls.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
        public bool supportsHDR { get; set; } = true;
        public int msaaSampleCount { get; set; } = 1;
    }
}
