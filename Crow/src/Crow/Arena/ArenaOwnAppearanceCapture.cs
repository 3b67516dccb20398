/*
 * Builds an immutable snapshot of the local player's equipped weapon, avatar and costume sets,
 * tagged with the signed-in uid and the account data generation it was read under. TryCapture
 * wraps the read in a catch-all, so any exception yields false. The read first requires IsReady,
 * the Main scene and a scene state of None, then loads three user tables and the costume chart.
 * The candidate is rechecked with IsCurrent before it is returned, so a uid or generation that
 * changed during the read discards it. IsCurrent and IsCurrentIdentity later test whether a stored
 * snapshot, or a uid and generation pair, still matches the active session.
 */
using System;

namespace Crow.Arena
{
    /// <summary>
    /// Captures equipment from the exact local owner session. This adapter
    /// deliberately contains no Unity widget references.
    /// </summary>
    public static class ArenaOwnAppearanceCapture
    {
        public static bool TryCapture(out ArenaOwnAppearanceSnapshot appearance)
        {
            // Cleared first so the out value is null on every path, including an exception thrown
            // inside the call.
            appearance = null;
            try { return TryCaptureLoaded(out appearance); }
            catch (Exception) { appearance = null; return false; }
        }
        private static bool TryCaptureLoaded(out ArenaOwnAppearanceSnapshot appearance)
        {
            appearance = null; string uid; int generation;
            // A failed readiness check, a missing manager, any scene other than Main or any scene
            // state other than None returns false before any table is read.
            if (!IsReady(out uid, out generation)
                || !Singleton<DataManager>.HasInstance || !Singleton<CustomSceneManager>.HasInstance
                || Singleton<CustomSceneManager>.Instance.CurrentScene != CustomSceneManager.Scene.Main
                || Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
                return false;
            var data = Singleton<DataManager>.Instance;
            var player = data.GetTable<User.PlayerData>("PlayerData");
            var avatar = data.GetTable<User.AvatarData>("AvatarData");
            var weapon = data.GetTable<User.EquipmentData>("WeaponData");
            // Only the three user tables are required; a null costume chart makes every costume
            // set 0 through CostumeSet.
            if (player == null || avatar == null || weapon == null) return false;
            var costume = data.GetChart<Chart.CostumeTable>("Costume");
            var candidate = new ArenaOwnAppearanceSnapshot(uid, generation,
                weapon.EquipmentId, avatar.EquipmentId, avatar.EquipmentLimit,
                CostumeSet(player.CostumeEquipments, costume, Chart.CostumeParts.Weapon),
                CostumeSet(player.CostumeEquipments, costume, Chart.CostumeParts.Head),
                CostumeSet(player.CostumeEquipments, costume, Chart.CostumeParts.Body));
            // Identity is read again after the tables are read, so data is never paired with a uid
            // or generation that changed in between.
            if (!IsCurrent(candidate)) return false;
            appearance = candidate; return true;
        }
        /// <summary>
        /// Compares a stored uid and generation with the active session using ordinal string
        /// comparison; returns false when the session is not ready or anything throws.
        /// </summary>
        public static bool IsCurrentIdentity(string uid, int accountDataGeneration)
        {
            try
            {
                string activeUid; int generation;
                return IsReady(out activeUid, out generation)
                    && string.Equals(uid, activeUid, StringComparison.Ordinal)
                    && accountDataGeneration == generation;
            }
            catch (Exception) { return false; }
        }
        public static bool IsCurrent(ArenaOwnAppearanceSnapshot appearance)
        {
            try
            {
                string uid;
                int generation;
                return appearance != null && IsReady(out uid, out generation) && appearance.MatchesIdentity(uid, generation);
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Yields the active uid and generation only while the application is playing, the arena
        /// environment is Ready, both Firebase singletons exist and no account transition is in
        /// progress; otherwise the outs stay null and -1.
        /// </summary>
        private static bool IsReady(out string uid, out int generation)
        {
            uid = null; generation = -1;
            if (!UnityEngine.Application.isPlaying
                || ArenaEnvironment.Current != ArenaEnvironmentStatus.Ready
                || !Singleton<FirebaseAuthManager>.HasInstance
                || !Singleton<FirebaseUserDataManager>.HasInstance
                || Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress)
                return false;
            uid = Singleton<FirebaseAuthManager>.Instance.UserId;
            generation = Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration;
            // A blank uid or a generation of 0 or less counts as not ready, so snapshots captured
            // here always carry a positive generation.
            return !string.IsNullOrWhiteSpace(uid) && generation > 0;
        }
        /// <summary>
        /// The part value minus one selects the array slot, so a part value of 2 reads equipped[1];
        /// a part whose value gives an index below 0 or past the array's end yields 0.
        /// </summary>
        private static int CostumeSet(User.PlayerData.EquipmentData[] equipped, Chart.CostumeTable chart, Chart.CostumeParts part)
        {
            int index = (int)part - 1;
            // 0 means no costume set and is returned for a missing array, an out-of-range or null
            // slot, a non-positive item id, or a chart without rows.
            if (equipped == null || index < 0 || index >= equipped.Length || equipped[index] == null
                || equipped[index].id <= 0 || chart?.rows == null) return 0;
            // The equipped slot holds a concrete costume item ID; resolve it to
            // the shared public set identity for this slot.
            return ArenaAppearanceComposer.ResolvePublicCostumeSetId(equipped[index].id, part, chart.rows);
        }
    }

    /// <summary>Opaque owner identity plus publicly cited equipment identities.</summary>
    public sealed class ArenaOwnAppearanceSnapshot
    {
        public string Uid { get; }
        public int AccountDataGeneration { get; }
        public int WeaponId { get; }
        public int AvatarId { get; }
        // All authoritative avatar slots.
        public int AvatarLimit { get; }
        public int CostumeWeaponSetId { get; }
        public int CostumeHeadSetId { get; }
        public int CostumeBodySetId { get; }
        /// <summary>
        /// Rejects a blank uid and a negative generation. Every equipment id is clamped to zero or
        /// more, so a negative input is stored as 0.
        /// </summary>
        public ArenaOwnAppearanceSnapshot(string uid, int accountDataGeneration,
            int weaponId, int avatarId, int avatarLimit,
            int costumeWeaponSetId = 0, int costumeHeadSetId = 0, int costumeBodySetId = 0)
        {
            if (string.IsNullOrWhiteSpace(uid))
                throw new ArgumentException("An appearance owner is required.", nameof(uid));
            if (accountDataGeneration < 0)
                throw new ArgumentOutOfRangeException(nameof(accountDataGeneration));
            Uid = uid;
            AccountDataGeneration = accountDataGeneration;
            WeaponId = Math.Max(0, weaponId);
            AvatarId = Math.Max(0, avatarId);
            AvatarLimit = Math.Max(0, avatarLimit);
            CostumeWeaponSetId = Math.Max(0, costumeWeaponSetId);
            CostumeHeadSetId = Math.Max(0, costumeHeadSetId);
            CostumeBodySetId = Math.Max(0, costumeBodySetId);
        }
        /// <summary>
        /// Both values must match exactly; the uid comparison is ordinal, with no case folding or
        /// trimming.
        /// </summary>
        public bool MatchesIdentity(string uid, int accountDataGeneration)
        {
            return string.Equals(Uid, uid, StringComparison.Ordinal) && AccountDataGeneration == accountDataGeneration;
        }
    }
}
