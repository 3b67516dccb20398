/*
 * Builds comparable appearance snapshots of guild chat members and caches them by member id.
 * GuildChatProfile is built from local player data, a remote player record or raw appearance ids,
 * and costume ids are mapped to set ids through the costume chart. CaptureSelf checks the
 * signed-in identity both before and after it reads the data tables. GuildChatProfileCache hands
 * out profiles by uid and queues a load for any uid it has not seen, with at most four loads
 * running at once. It drops results that arrive after Clear or Begin has started a new generation.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Crow.Arena;
using Firebase.Database;

namespace Crow.Guild
{
    public sealed class GuildChatProfile : IEquatable<GuildChatProfile>
    {
        public int WeaponId { get; }
        public int AvatarId { get; }
        public int AvatarLimit { get; }
        public int WeaponCostume { get; }
        public int HeadCostume { get; }
        public int BodyCostume { get; }
        public GuildChatProfile(int weaponId, int avatarId, int avatarLimit, int weaponCostume, int headCostume, int bodyCostume)
        {
            // Negative ids are clamped to zero, so zero stands for an empty slot in every field.
            WeaponId = Math.Max(0, weaponId); AvatarId = Math.Max(0, avatarId); AvatarLimit = Math.Max(0, avatarLimit); WeaponCostume = Math.Max(0, weaponCostume); HeadCostume = Math.Max(0, headCostume); BodyCostume = Math.Max(0, bodyCostume);
        }
        public static GuildChatProfile FromPlayer(User.PlayerData player, Func<int, int> resolveCostume = null)
        {
            if (player == null) return null;
            var equipments = player.Equipments; User.PlayerData.EquipmentData equipment;
            // The weapon comes from the first equipment slot. A null array, an empty array or a
            // null first slot gives 0.
            int weapon = equipments == null || equipments.Length < 1 || (equipment = equipments[0]) == null ? 0 : equipment.id;
            return Capture(player, weapon, player.AvatarIdx, player.AvatarLimit, resolveCostume ?? ResolveCostume);
        }
        public static GuildChatProfile FromRemote(string uid, User.PlayerData player, Func<int, int> resolveCostume = null)
        {
            // A remote record is used only when its inDate equals the requested uid; any mismatch
            // returns null.
            return string.IsNullOrEmpty(uid) || player == null || player.inDate != uid ? null : FromPlayer(player, resolveCostume);
        }
        public static GuildChatProfile FromAppearance(int weaponId, int avatarId, int avatarLimit, int costumeWeaponId, int costumeHeadId, int costumeBodyId)
        {
            // Without a DataManager instance, the rows passed on are null.
            return FromAppearance(weaponId, avatarId, avatarLimit, costumeWeaponId, costumeHeadId, costumeBodyId, Singleton<DataManager>.HasInstance ? Singleton<DataManager>.Instance.GetChart<Chart.CostumeTable>("Costume")?.rows : null);
        }
        public static GuildChatProfile FromAppearance(int weaponId, int avatarId, int avatarLimit, int costumeWeaponId, int costumeHeadId, int costumeBodyId, IEnumerable<Chart.CostumeInfo> rows)
        {
            return new GuildChatProfile(weaponId, avatarId, avatarLimit, ArenaAppearanceComposer.ResolvePublicCostumeSetId(costumeWeaponId, Chart.CostumeParts.Weapon, rows), ArenaAppearanceComposer.ResolvePublicCostumeSetId(costumeHeadId, Chart.CostumeParts.Head, rows), ArenaAppearanceComposer.ResolvePublicCostumeSetId(costumeBodyId, Chart.CostumeParts.Body, rows));
        }
        public static GuildChatProfile FromLoaded(User.PlayerData player, User.EquipmentData weapon, User.AvatarData avatar, Func<int, int> resolveCostume = null)
        {
            return player == null || weapon == null || avatar == null ? null : Capture(player, weapon.EquipmentId, avatar.EquipmentId, avatar.EquipmentLimit, resolveCostume ?? ResolveCostume);
        }
        public static GuildChatProfile CaptureSelf(string uid, int generation)
        {
            // The identity is checked before the tables are read and again afterwards. A profile
            // read while the account or its generation changed is therefore discarded as null.
            if (!IsLoadedIdentity(uid, generation) || !Singleton<DataManager>.HasInstance) return null;
            var data = Singleton<DataManager>.Instance;
            var profile = FromLoaded(data.GetTable<User.PlayerData>("PlayerData"), data.GetTable<User.EquipmentData>("WeaponData"), data.GetTable<User.AvatarData>("AvatarData"));
            return IsLoadedIdentity(uid, generation) ? profile : null;
        }
        public static bool IsLoadedIdentity(string uid, int generation)
        {
            return !string.IsNullOrEmpty(uid) && Singleton<FirebaseAuthManager>.HasInstance && Singleton<FirebaseUserDataManager>.HasInstance && Singleton<FirebaseUserDataManager>.Instance.HasCompleteUserData &&
                !Singleton<FirebaseUserDataManager>.Instance.IsAccountTransitionInProgress && Singleton<FirebaseAuthManager>.Instance.UserId == uid && Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration == generation;
        }
        private static GuildChatProfile Capture(User.PlayerData player, int weapon, int avatar, int limit, Func<int,int> resolve)
        {
            return new GuildChatProfile(weapon, avatar, limit, Costume(player, Chart.CostumeParts.Weapon, resolve), Costume(player, Chart.CostumeParts.Head, resolve), Costume(player, Chart.CostumeParts.Body, resolve));
        }
        private static int Costume(User.PlayerData player, Chart.CostumeParts part, Func<int,int> resolve)
        {
            // Costume slots are indexed by the part value minus one, so a part with value 1 reads
            // slot 0. An index outside the array, or a null slot, gives 0.
            int index = (int)part - 1; var costumes = player.CostumeEquipments;
            int id = costumes == null || index < 0 || index >= costumes.Length || costumes[index] == null ? 0 : costumes[index].id;
            // Ids of zero or below skip the resolver. A negative resolver result is clamped to 0.
            return id <= 0 ? 0 : Math.Max(0, resolve(id));
        }
        private static int ResolveCostume(int id)
        {
            if (!Singleton<DataManager>.HasInstance) return 0;
            var rows = Singleton<DataManager>.Instance.GetChart<Chart.CostumeTable>("Costume")?.rows;
            if (rows == null) return 0;
            // A linear scan returns the Set_Id of the first row whose CostumeTable_Id matches. If
            // no row matches, the result is 0.
            foreach (var row in rows) if (row != null && row.CostumeTable_Id == id) return row.Set_Id;
            return 0;
        }
        public bool Equals(GuildChatProfile other) { return other != null && WeaponId == other.WeaponId && AvatarId == other.AvatarId && AvatarLimit == other.AvatarLimit && WeaponCostume == other.WeaponCostume && HeadCostume == other.HeadCostume && BodyCostume == other.BodyCostume; }
        public override bool Equals(object other) { return Equals(other as GuildChatProfile); }
        /// <summary>
        /// Equal profiles XOR the same six fields, so they always get the same hash.
        /// </summary>
        public override int GetHashCode() { return WeaponId ^ AvatarId ^ AvatarLimit ^ WeaponCostume ^ HeadCostume ^ BodyCostume; }
    }
    public sealed class GuildChatProfileCache
    {
        /// <summary>
        /// Once 200 uids are stored, a new uid gets null and no load is started until Clear.
        /// </summary>
        public const int Capacity = 200;
        public const int MaxConcurrent = 4;
        public event Action<string, GuildChatProfile> Resolved;
        public int Count => entries.Count;
        public int ActiveRequests => active;
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly Queue<string> queued = new Queue<string>();
        /// <summary>
        /// Called with a uid and a completion callback. The callback may run before load returns or
        /// later.
        /// </summary>
        private readonly Action<string, Action<GuildChatProfile>> load;
        private Func<bool> current;
        /// <summary>
        /// Incremented by every Clear. Each load captures the value, so completions from an older
        /// generation can be recognised.
        /// </summary>
        private long generation;
        private int active;
        /// <summary>
        /// Stops re-entry. A load that completes synchronously calls Complete, which calls Pump;
        /// the flag makes that inner Pump return so the outer loop keeps dispatching.
        /// </summary>
        private bool pumping;
        public GuildChatProfileCache(Action<string, Action<GuildChatProfile>> load) { this.load = load; }
        /// <summary>
        /// Until Begin installs a predicate, IsCurrent is false, and GetOrRequest returns null
        /// without queuing anything.
        /// </summary>
        public void Begin(Func<bool> isCurrent) { Clear(); current = isCurrent; }
        public void Clear()
        {
            generation++;
            current = null;
            entries.Clear();
            queued.Clear();
        }
        public GuildChatProfile GetOrRequest(string uid)
        {
            long sample = generation;
            if (string.IsNullOrEmpty(uid) || !IsCurrent(sample)) return null;
            // A uid already present is never requested twice. Its Profile stays null until its
            // load completes.
            if (entries.TryGetValue(uid, out var existing)) return existing.Profile;
            if (entries.Count >= Capacity) return null;
            entries.Add(uid, new Entry());
            queued.Enqueue(uid);
            Pump();
            // Checked again after Pump, because a synchronous load may already have filled the
            // entry, or a Resolved handler may have cleared the cache.
            return IsCurrent(sample) && entries.TryGetValue(uid, out existing) ? existing.Profile : null;
        }
        /// <summary>
        /// The generation is compared on both sides of the predicate, because the predicate itself
        /// may run code that calls Clear.
        /// </summary>
        private bool IsCurrent(long version) { return generation == version && current != null && current() && generation == version; }
        private void Pump()
        {
            if (pumping) return;
            pumping = true;
            long version = generation;
            try
            {
                while (active < MaxConcurrent && queued.Count > 0 && IsCurrent(version))
                {
                    string uid = queued.Dequeue();
                    var entry = entries[uid];
                    // Counting the request before calling load keeps active balanced when the
                    // callback decrements it synchronously.
                    active++;
                    try { load(uid, profile => Complete(version, uid, entry, profile)); }
                    catch (Exception) { Complete(version, uid, entry, null); }
                }
            }
            finally
            {
                pumping = false;
                // If Clear and a new Begin happened while this loop held the pumping flag, nested
                // Pump calls returned early. Uids queued under the new generation are dispatched
                // here.
                if (version != generation && queued.Count > 0 && IsCurrent(generation)) Pump();
            }
        }
        private void Complete(long version, string uid, Entry entry, GuildChatProfile profile)
        {
            // The Complete flag makes repeat calls of one callback no-ops, so active is
            // decremented once per load.
            if (entry.Complete) return;
            active--;
            entry.Complete = true;
            try
            {
                // A result from an older generation, or for an entry that has since been replaced,
                // is not stored and raises no event. Its slot is still released above.
                if (!IsCurrent(version) || !entries.TryGetValue(uid, out var current) || !ReferenceEquals(entry, current)) return;
                entry.Profile = profile;
                var handler = Resolved;
                if (handler != null) handler(uid, profile);
            }
            finally { Pump(); }
        }
        private sealed class Entry { public bool Complete; public GuildChatProfile Profile; }
    }
}
