using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.Scripting;

[Preserve]
public static class DeviceCountryNativeBridge
{
    private const int CountryCodeLength = 2;

#if UNITY_IOS && !UNITY_EDITOR
    [DllImport("__Internal")]
    [Preserve]
    private static extern int CrowCopyDeviceCountryCode(System.IntPtr destination, int capacity);
#endif

    [Preserve]
    public static string GetCountryCode()
    {
#if UNITY_IOS && !UNITY_EDITOR
        var buffer = new byte[CountryCodeLength + 1];
        GCHandle handle = default;

        try
        {
            handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var length = CrowCopyDeviceCountryCode(handle.AddrOfPinnedObject(), buffer.Length);
            return length == CountryCodeLength ? Encoding.ASCII.GetString(buffer, 0, length) : string.Empty;
        }
        finally
        {
            if (handle.IsAllocated)
                handle.Free();
        }
#endif
        return string.Empty;
    }
}
