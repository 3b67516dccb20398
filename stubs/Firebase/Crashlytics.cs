// Stand-in for Firebase.Crashlytics (Firebase Unity SDK): reports are only logged. Written from the game's calls.
namespace Firebase.Crashlytics
{
    public static class Crashlytics
    {
        public static bool IsCrashlyticsCollectionEnabled => true;

        public static void Log(string message) => UnityEngine.Debug.Log("[Firebase.Crashlytics] " + message);

        public static void SetCustomKey(string key, string value) => UnityEngine.Debug.Log("[Firebase.Crashlytics] " + key + "=" + value);
    }
}
