// Stand-in for Unity.Advertisement.IosSupport.ATTrackingStatusBinding (iOS 14 Advertising Support package), written from the game's calls.
// No tracking consent exists on this machine: the status is DENIED and a request asks no one.
namespace Unity.Advertisement.IosSupport
{
    public static class ATTrackingStatusBinding
    {
        public enum AuthorizationTrackingStatus { NOT_DETERMINED, RESTRICTED, DENIED, AUTHORIZED }

        public static AuthorizationTrackingStatus GetAuthorizationTrackingStatus() => AuthorizationTrackingStatus.DENIED;

        public static void RequestAuthorizationTracking() { }
    }
}
