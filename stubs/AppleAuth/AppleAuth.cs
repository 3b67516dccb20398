// Stand-in for the Sign in with Apple Unity plugin (AppleAuth, .Enums, .Extensions, .Interfaces, .Native), written from the game's calls.
using System;
using System.Collections.Generic;
using AppleAuth.Enums;
using AppleAuth.Interfaces;

namespace AppleAuth.Enums
{
    [Flags]
    public enum LoginOptions { None = 0, IncludeFullName = 1 << 0, IncludeEmail = 1 << 1 }

    public enum AuthorizationErrorCode { Unknown = 1000, Canceled = 1001, InvalidResponse = 1002, NotHandled = 1003, Failed = 1004 }
}

namespace AppleAuth.Interfaces
{
    public interface ICredential { }

    public interface IAppleIDCredential : ICredential
    {
        byte[] IdentityToken { get; }
    }

    public interface IAppleError
    {
        int Code { get; }
    }

    public interface IPayloadDeserializer { }

    public interface IAppleAuthManager
    {
        void LoginWithAppleId(AppleAuthLoginArgs loginArgs, Action<ICredential> successCallback, Action<IAppleError> errorCallback);
        void Update();
    }
}

namespace AppleAuth.Native
{
    public class PayloadDeserializer : IPayloadDeserializer { }
}

namespace AppleAuth.Extensions
{
    public static class AppleErrorExtensions
    {
        public static AuthorizationErrorCode GetAuthorizationErrorCode(this IAppleError error) => (AuthorizationErrorCode)error.Code;
    }
}

namespace AppleAuth
{
    public struct AppleAuthLoginArgs
    {
        // Nothing reads the request here: there is no Apple service to send it to.
        public AppleAuthLoginArgs(LoginOptions options, string nonce = null, string state = null) { }
    }

    /// <summary>
    /// Sign in with Apple is unavailable on this platform: IsCurrentPlatformSupported is false and a
    /// login attempt gets the error callback, delivered from Update as the plugin delivers its callbacks.
    /// </summary>
    public class AppleAuthManager : IAppleAuthManager
    {
        readonly Queue<Action> callbacks = new Queue<Action>();

        public AppleAuthManager(IPayloadDeserializer payloadDeserializer) { }

        public static bool IsCurrentPlatformSupported => false;

        public void LoginWithAppleId(AppleAuthLoginArgs loginArgs, Action<ICredential> successCallback, Action<IAppleError> errorCallback) =>
            callbacks.Enqueue(() => errorCallback?.Invoke(new AppleError((int)AuthorizationErrorCode.NotHandled, "Sign in with Apple is not available on this platform.")));

        public void Update()
        {
            while (callbacks.Count > 0) callbacks.Dequeue()();
        }

        sealed class AppleError : IAppleError
        {
            internal AppleError(int code, string description)
            {
                Code = code;
                LocalizedDescription = description;
            }

            public int Code { get; }
            string LocalizedDescription { get; }

            public override string ToString() => LocalizedDescription;
        }
    }
}
