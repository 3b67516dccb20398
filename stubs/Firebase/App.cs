// Stand-in for the Firebase Unity SDK app core (Firebase.FirebaseApp, AppOptions, DependencyStatus, FirebaseException), written from the game's calls.
using System;
using System.Threading.Tasks;

namespace Firebase
{
    public enum DependencyStatus { Available }

    public sealed class AppOptions
    {
        public string ProjectId { get; internal set; }
        public Uri DatabaseUrl { get; internal set; }
    }

    public sealed class FirebaseApp
    {
        public const string DefaultName = "[DEFAULT]";
        private static readonly object gate = new object();
        private static FirebaseApp defaultInstance;

        public AppOptions Options { get; private set; }

        public static FirebaseApp DefaultInstance
        {
            get
            {
                lock (gate)
                {
                    if (defaultInstance == null)
                    {
                        // The project id and database address come from the player settings.
                        string projectId = UnityEngine.Headless.Settings.Get("firebaseProjectId", "your-firebase-project-id");
                        string databaseUrl = UnityEngine.Headless.Settings.Get("firebaseDatabaseUrl", "https://realtime-database.example");
                        defaultInstance = new FirebaseApp { Options = new AppOptions { ProjectId = projectId, DatabaseUrl = new Uri(databaseUrl) } };
                    }
                    return defaultInstance;
                }
            }
        }

        public static FirebaseApp GetInstance(string name)
        {
            return name == DefaultName ? DefaultInstance : null;
        }

        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            return Task.Run(() => DependencyStatus.Available);
        }
    }

    public class FirebaseException : Exception
    {
        public int ErrorCode { get; private set; }

        internal FirebaseException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
