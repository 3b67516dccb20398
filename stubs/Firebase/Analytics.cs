// Stand-in for Firebase.Analytics (Firebase Unity SDK): events are only logged. Written from the game's calls.
using System.Linq;

namespace Firebase.Analytics
{
    public sealed class Parameter
    {
        private readonly string name;
        private readonly string value;

        public Parameter(string parameterName, string parameterValue)
        {
            name = parameterName;
            value = parameterValue;
        }

        public override string ToString() => name + "=" + value;
    }

    public static class FirebaseAnalytics
    {
        public static void SetUserId(string userId) => Log("SetUserId " + userId);
        public static void LogEvent(string name) => Log(name);
        public static void LogEvent(string name, params Parameter[] parameters) => Log(name + " " + string.Join(", ", parameters.Select(p => p.ToString())));
        public static void LogEvent(string name, string parameterName, int parameterValue) => Log(name + " " + parameterName + "=" + parameterValue);
        public static void LogEvent(string name, string parameterName, float parameterValue) => Log(name + " " + parameterName + "=" + parameterValue);
        public static void LogEvent(string name, string parameterName, string parameterValue) => Log(name + " " + parameterName + "=" + parameterValue);

        private static void Log(string text) => UnityEngine.Debug.Log("[Firebase.Analytics] " + text);
    }
}
