/// <summary>
/// Holds a fixed list of twelve assembly file names in a public static array; readonly fixes only
/// the reference, so elements can still be overwritten.
/// </summary>
public static class CrowAOTMetadataAssemblies
{
    public static readonly string[] Names = new string[]
    {
        "FennoMex.dll",
        "DOTween.dll",
        "Firebase.TaskExtension.dll",
        "Newtonsoft.Json.dll",
        "System.Core.dll",
        "System.dll",
        "UniRx.dll",
        "Unity.Purchasing.dll",
        "UnityEngine.AssetBundleModule.dll",
        "UnityEngine.CoreModule.dll",
        "mscorlib.dll",
        "spine-csharp.dll"
    };
}
