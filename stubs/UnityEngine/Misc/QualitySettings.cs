// Stand-in for UnityEngine.QualitySettings (Unity engine), written from the game's calls.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }
}
