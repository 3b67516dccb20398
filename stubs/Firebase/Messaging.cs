// Stand-in for Firebase.Messaging (Firebase Unity SDK cloud messaging): no push service here, so no token or message ever arrives. Written from the game's calls.
using System;

namespace Firebase.Messaging
{
    public sealed class FirebaseMessage
    {
        public string From { get; internal set; }
    }

    public sealed class TokenReceivedEventArgs : EventArgs
    {
        public string Token { get; internal set; }
    }

    public sealed class MessageReceivedEventArgs : EventArgs
    {
        public FirebaseMessage Message { get; internal set; }
    }

    public static class FirebaseMessaging
    {
        public static event EventHandler<TokenReceivedEventArgs> TokenReceived
        {
            add { UnityEngine.Debug.Log("[Firebase.Messaging] TokenReceived listener added (no push service here)."); }
            remove { }
        }

        public static event EventHandler<MessageReceivedEventArgs> MessageReceived
        {
            add { UnityEngine.Debug.Log("[Firebase.Messaging] MessageReceived listener added (no push service here)."); }
            remove { }
        }
    }
}
