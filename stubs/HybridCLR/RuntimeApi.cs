// Stand-in for HybridCLR.RuntimeApi (HybridCLR runtime), written from the boot's calls.
namespace HybridCLR
{
    public enum HomologousImageMode { Consistent, SuperSet }

    public enum LoadImageErrorCode { OK = 0, BAD_IMAGE, NOT_IMPLEMENT, AOT_ASSEMBLY_NOT_FIND, HOMOLOGOUS_ONLY_SUPPORT_AOT_ASSEMBLY, HOMOLOGOUS_ASSEMBLY_HAS_LOADED }

    /// <summary>Plain .NET runs the game's code without AOT metadata: it is accepted and nothing else is done.</summary>
    public static class RuntimeApi
    {
        public static LoadImageErrorCode LoadMetadataForAOTAssembly(byte[] dllBytes, HomologousImageMode mode) => LoadImageErrorCode.OK;
    }
}
