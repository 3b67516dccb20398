using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.Scripting;

[Preserve]
public static class AppleFirebaseNativeBridge
{
#if UNITY_IOS && !UNITY_EDITOR
    [DllImport("__Internal")]
    [Preserve]
    private static extern void CrowAppleFirebaseSignIn(
        IntPtr gameObjectNameUtf8,
        IntPtr idTokenUtf8,
        IntPtr rawNonceUtf8);
#endif

    [Preserve]
    public static void SignIn(string gameObjectName, string idToken, string rawNonce)
    {
#if UNITY_IOS && !UNITY_EDITOR
        byte[] gameObjectBytes = ToNullTerminatedUtf8(gameObjectName);
        byte[] idTokenBytes = ToNullTerminatedUtf8(idToken);
        byte[] rawNonceBytes = ToNullTerminatedUtf8(rawNonce);

        GCHandle gameObjectHandle = default;
        GCHandle idTokenHandle = default;
        GCHandle rawNonceHandle = default;

        try
        {
            gameObjectHandle = GCHandle.Alloc(gameObjectBytes, GCHandleType.Pinned);
            idTokenHandle = GCHandle.Alloc(idTokenBytes, GCHandleType.Pinned);
            rawNonceHandle = GCHandle.Alloc(rawNonceBytes, GCHandleType.Pinned);

            CrowAppleFirebaseSignIn(
                gameObjectHandle.AddrOfPinnedObject(),
                idTokenHandle.AddrOfPinnedObject(),
                rawNonceHandle.AddrOfPinnedObject());
        }
        finally
        {
            if (gameObjectHandle.IsAllocated) gameObjectHandle.Free();
            if (idTokenHandle.IsAllocated) idTokenHandle.Free();
            if (rawNonceHandle.IsAllocated) rawNonceHandle.Free();
        }
#endif
    }

    private static byte[] ToNullTerminatedUtf8(string value)
    {
        return Encoding.UTF8.GetBytes((value ?? string.Empty) + "\0");
    }
}
