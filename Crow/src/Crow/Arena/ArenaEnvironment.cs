/*
 * Reports whether the running Firebase setup is ready for Arena use by checking manager startup,
 * app availability and identity. The identity check requires the configured project id and
 * database URL, and then the database's actual root reference, to match the expected values
 * exactly. An optional trailing slash is the only difference allowed. Any exception while reading
 * Firebase state is treated as Unavailable, and each status maps to a localized message.
 */
using System;
using UnityEngine;
namespace Crow.Arena
{
    public static class ArenaEnvironment
    {
        public const string DevProjectId = "DEV_PROJECT_ID";
        public const string DevDatabaseUrl = "https://dev-project-db.example";
        public static string ProjectId { get { return "your-firebase-project-id"; } }
        public static string DatabaseUrl { get { return "https://realtime-database.example"; } }

        public static ArenaEnvironmentStatus Current
        {
            get
            {
                // Outside play mode, or before the Firebase manager exists and finishes
                // initializing, the status is Initializing, not a failure.
                if (!Application.isPlaying || !FirebaseManager.HasInstance) return ArenaEnvironmentStatus.Initializing;
                if (!FirebaseManager.Instance.IsInitializationComplete) return ArenaEnvironmentStatus.Initializing;
                if (!FirebaseManager.Instance.IsAvailable) return ArenaEnvironmentStatus.Unavailable;
                try
                {
                    var app = Firebase.FirebaseApp.GetInstance(Firebase.FirebaseApp.DefaultName);
                    if (app == null) return ArenaEnvironmentStatus.Unavailable;
                    var options = app.Options;
                    // The first pass checks the configured URL in both URL slots, before the
                    // database instance is requested.
                    var identity = EvaluateIdentity(true, options.ProjectId, options.DatabaseUrl?.ToString(), options.DatabaseUrl?.ToString());
                    if (identity != ArenaEnvironmentStatus.Ready) return identity;
                    var root = Firebase.Database.FirebaseDatabase.GetInstance(app).RootReference.ToString();
                    // The second pass checks the root reference the database instance actually
                    // resolved against the same expected URL.
                    return EvaluateIdentity(true, options.ProjectId, options.DatabaseUrl?.ToString(), root);
                }
                catch (Exception) { return ArenaEnvironmentStatus.Unavailable; }
            }
        }
        public static ArenaEnvironmentStatus EvaluateIdentity(bool arenaEnabled, string projectId, string configuredDatabaseUrl, string effectiveDatabaseUrl)
        {
            // Current always passes true, so BuildDisabled comes only from direct callers.
            if (!arenaEnabled) return ArenaEnvironmentStatus.BuildDisabled;
            if (!string.Equals(projectId, ProjectId, StringComparison.Ordinal) || !IsExpectedRoot(configuredDatabaseUrl) || !IsExpectedRoot(effectiveDatabaseUrl)) return ArenaEnvironmentStatus.IdentityMismatch;
            return ArenaEnvironmentStatus.Ready;
        }
        /// <summary>
        /// Comparison is ordinal and exact apart from one optional trailing slash.
        /// </summary>
        private static bool IsExpectedRoot(string url) { return string.Equals(url, DatabaseUrl, StringComparison.Ordinal) || string.Equals(url, DatabaseUrl + "/", StringComparison.Ordinal); }
        public static string GetUnavailableMessage(ArenaEnvironmentStatus status)
        {
            switch (status)
            {
                case ArenaEnvironmentStatus.Initializing: return ArenaText.Get("Environment/Initializing");
                case ArenaEnvironmentStatus.Unavailable: return ArenaText.Get("Environment/Unavailable");
                case ArenaEnvironmentStatus.IdentityMismatch: return ArenaText.Get("Environment/Mismatch");
                // Any other status, including BuildDisabled, falls back to the disabled text.
                default: return ArenaText.Get("Environment/Disabled");
            }
        }
    }
}
