/*
 * Keeps a per-device store of local arena match history for the signed-in account. The repository
 * is opened lazily under the persistent data path. A scope is built from project, database URL,
 * uid and the migrated season, and matches are written only while that identity and account
 * generation are still current. Confirmed account deletion wipes the owner's stored history and
 * drops any import state belonging to it. Background imports go through TryBeginImport and
 * FinishImport, allowing one at a time per owner, season and generation, with at most three
 * attempts spaced thirty seconds apart.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Crow.Arena
{
    public static class ArenaLocalHistoryRuntime
    {
        /// <summary>
        /// Import state tracks only one owner/season key and generation at a time; moving to
        /// another key or generation resets the counters, the flag and the retry time.
        /// </summary>
        private static string importScope;
        private static int importGeneration, importAttempts;
        private static bool importing;
        /// <summary>
        /// Compared with Time.realtimeSinceStartupAsDouble; 0 lets an attempt start at once.
        /// </summary>
        private static double retryAt;
        private static string repositoryRoot;
        private static ArenaLocalHistoryRepository repository;

        public static ArenaLocalHistoryRepository Repository
        {
            get
            {
                var root = Path.Combine(Application.persistentDataPath, "ArenaLocalHistory-v1");
                // Opens a new repository if the persistent data path no longer matches the cached
                // root, so a stale root is never reused.
                if (repository == null || repositoryRoot != root)
                {
                    repository = new ArenaLocalHistoryRepository(root, 8388608);
                    repositoryRoot = root;
                }
                return repository;
            }
        }
        public static void ClearDeletedOwner(string uid)
        {
            try
            {
                // Without a FirebaseUserDataManager the generation is -1, which IsCurrentIdentity
                // then judges.
                var generation = Singleton<FirebaseUserDataManager>.HasInstance
                    ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration
                    : -1;
                if (ArenaEnvironment.Current != ArenaEnvironmentStatus.Ready
                    || !ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
                    return;
                // Deletion runs only for the current identity in a ready environment; any
                // exception is swallowed, leaving import state untouched.
                Repository.DeleteOwner(new ArenaLocalHistoryScope(ArenaEnvironment.ProjectId, ArenaEnvironment.DatabaseUrl, uid, "2000-01-01"));
                importScope = null;
                importing = false;
            }
            catch (Exception) { }
        }
        public static ArenaLocalHistoryScope CaptureDeletionScope(string uid)
        {
            // Returns null unless dev withdrawal is supported and the uid is the signed-in user,
            // so a scope cannot be captured for another account.
            if (!FirebaseUserDataManager.SupportsDevWithdrawal
                || !Singleton<FirebaseAuthManager>.HasInstance
                || !string.Equals(Singleton<FirebaseAuthManager>.Instance.UserId, uid, StringComparison.Ordinal))
                return null;
            try { return new ArenaLocalHistoryScope(ArenaEnvironment.ProjectId, ArenaEnvironment.DatabaseUrl, uid, "2000-01-01"); }
            catch (ArgumentException) { return null; }
        }
        public static bool ClearConfirmedDeletedOwner(ArenaLocalHistoryScope capturedScope)
        {
            try
            {
                // Deletes only while the captured project and database still match the environment
                // and the uid's pending withdrawal marker equals 2; otherwise, or on any
                // exception, returns false.
                if (capturedScope == null || !FirebaseUserDataManager.SupportsDevWithdrawal
                    || !Singleton<FirebaseUserDataManager>.HasInstance
                    || capturedScope.ProjectId != ArenaEnvironment.ProjectId
                    || capturedScope.DatabaseUrl != ArenaEnvironment.DatabaseUrl
                    || Singleton<FirebaseUserDataManager>.Instance.PendingWithdrawalMarker(capturedScope.Uid) != 2)
                    return false;
                Repository.DeleteOwner(capturedScope);
                // Import state is cleared only when its key starts with this owner's key plus "/",
                // so another owner's import keeps running.
                if (importScope != null && importScope.StartsWith(capturedScope.OwnerKey + "/", StringComparison.Ordinal))
                {
                    importScope = null;
                    importing = false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        public static bool TryScope(string uid, int generation, out ArenaLocalHistoryScope scope)
        {
            scope = null;
            // Requires a ready environment, the current identity, loaded ArenaLocalData and a
            // migrated economy; the scope's season comes from the table.
            if (ArenaEnvironment.Current != ArenaEnvironmentStatus.Ready
                || !ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation)
                || !Singleton<DataManager>.HasInstance
                || !Singleton<DataManager>.Instance.HasUserData("ArenaLocalData"))
                return false;
            var table = Singleton<DataManager>.Instance.GetTable<User.ArenaLocalData>("ArenaLocalData");
            if (!ArenaLocalEconomy.IsMigrated(table)) return false;
            try { scope = new ArenaLocalHistoryScope(ArenaEnvironment.ProjectId, ArenaEnvironment.DatabaseUrl, uid, table.SeasonId); }
            catch (Exception) { return false; }
            return true;
        }
        public static bool IsCurrent(ArenaLocalHistoryScope scope, int generation)
        {
            ArenaLocalHistoryScope current;
            // Re-derives the scope and compares owner key and season, so an account switch or
            // season rollover invalidates an earlier scope.
            return scope != null && TryScope(scope.Uid, generation, out current)
                && current.OwnerKey == scope.OwnerKey && current.SeasonId == scope.SeasonId;
        }
        public static Action<string, string, long, ArenaReplayData, ArenaLocalReceipt, string> CreateCapture(IArenaLocalHost host)
        {
            // uid and generation are fixed when the callback is made; later calls for another
            // owner, or after the identity or generation changes, are dropped.
            var uid = host != null ? host.Uid : null;
            var generation = Singleton<FirebaseUserDataManager>.HasInstance ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
            return (owner, season, timestamp, replay, receipt, opponentUid) =>
            {
                if (owner == uid && ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation))
                    Capture(uid, season, timestamp, replay, receipt, opponentUid);
            };
        }
        public static void Capture(string uid, string season, long timestamp, ArenaReplayData replay, ArenaLocalReceipt receipt, string opponentUid = null)
        {
            try
            {
                var generation = Singleton<FirebaseUserDataManager>.HasInstance ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
                ArenaLocalHistoryScope scope;
                // A match from any season other than the table's current one is ignored.
                if (!TryScope(uid, generation, out scope) || scope.SeasonId != season) return;
                JObject record = ArenaLocalHistoryProjector.Capture(uid, season, timestamp, replay, receipt);
                // Currency is checked again just before the write; failures never reach the
                // caller.
                if (IsCurrent(scope, generation)) Repository.Capture(scope, record, opponentUid);
            }
            catch (Exception) { }
        }
        public static bool TryBeginImport(ArenaLocalHistoryScope scope, int generation)
        {
            if (!IsCurrent(scope, generation)) return false;
            var key = scope.OwnerKey + "/" + scope.SeasonId;
            // Example: key "A/S1", generation 5. Three begin/finish cycles raise the attempt count
            // to 3, after which this key refuses until the key or generation changes.
            if (importScope != key || importGeneration != generation)
            {
                importScope = key; importGeneration = generation; importAttempts = 0;
                importing = false; retryAt = 0d;
            }
            // Refuses while an import runs, after three attempts, or within 30 seconds of the last
            // finish.
            if (importing || importAttempts >= 3 || Time.realtimeSinceStartupAsDouble < retryAt) return false;
            importing = true; importAttempts++;
            return true;
        }
        public static void FinishImport(ArenaLocalHistoryScope scope, int generation)
        {
            // A finish for a key or generation no longer tracked, such as after deletion cleared
            // it, changes nothing.
            if (importScope != scope.OwnerKey + "/" + scope.SeasonId || importGeneration != generation) return;
            importing = false; retryAt = Time.realtimeSinceStartupAsDouble + 30d;
        }
    }
}
