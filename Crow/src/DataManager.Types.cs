/*
 * Registers user-data tables into DataManager and holds the caches and helper types its loading
 * code uses. Raw JSON for a table can be parsed on a pool thread, one table at a time or many in
 * one batch task, using the s_newtonsoftTables name-to-type map with a LegacyUserDataConverter.
 * The parsed object is then handed to AddUserData, which stores it in userDatas. When AddUserData
 * gets no pre-parsed object, it creates or deserializes the table on the calling thread instead.
 * The rest holds prepared chart containers, per-stat row indexes that rebuild lazily, and a static
 * scope counter that marks battle-score refresh as suppressed while any scope is open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static Chart;
using User;
using Unity.Profiling;

public partial class DataManager : Singleton<DataManager>
{
    /// <summary>
    /// Takes one of three paths: a pre-parsed object is cast to T, empty raw data builds a fresh T
    /// through Create, and anything else is deserialized here. The cast throws InvalidCastException
    /// if the pre-parsed object is not a T. Dictionary.Add throws if tableName is already
    /// registered, so each table can be added only once.
    /// </summary>
    private T AddUserData<T>(string tableName, string rawData, UserData preDeserialized = null) where T : UserData, new()
    {
        T ud;
        if (preDeserialized != null)
        {
            ud = (T)preDeserialized;
            ud.tableName = tableName;
            // A pre-parsed object runs RegistData only when raw text also came in; the deserialize
            // path below always runs it.
            if (!string.IsNullOrEmpty(rawData))
                ud.RegistData();
        }
        else if (string.IsNullOrEmpty(rawData))
        {
            ud = new T();
            ud.Create(tableName);
        }
        else
        {
            ud = JsonConvert.DeserializeObject<T>(rawData, new LegacyUserDataConverter());
            ud.tableName = tableName;
            ud.RegistData();
        }
        userDatas.Add(tableName, ud);
        return ud;
    }

    /// <summary>
    /// True for tables a load should be able to bootstrap when their file doesn't exist.
    /// </summary>
    public static bool RequiresImmediateInitialPersistence(string tableName) =>
        string.Equals(tableName, "StageJudgmentData", StringComparison.Ordinal);

    /// <summary>
    /// Off-main-thread pre-parse of one user-data table's raw JSON.
    /// Returns null for a missing/empty payload or a table without a Newtonsoft type.
    /// A parse failure faults the task, which retains the exception.
    /// </summary>
    public System.Threading.Tasks.Task<UserData> PreDeserializeAsync(string tableName, string rawJson)
    {
        // Empty JSON and table names missing from s_newtonsoftTables both return an
        // already-completed task whose result is null, and no thread work is queued.
        Type runtimeType;
        if (string.IsNullOrEmpty(rawJson)
            || !s_newtonsoftTables.TryGetValue(tableName, out runtimeType))
            return System.Threading.Tasks.Task.FromResult<UserData>(null);
        // The result is cast to UserData, so every type in s_newtonsoftTables must derive from it
        // or the task faults with InvalidCastException.
        return System.Threading.Tasks.Task.Run(() =>
            (UserData)JsonConvert.DeserializeObject(rawJson, runtimeType, new LegacyUserDataConverter()));
    }

    /// <summary>
    /// Pre-parses a set of user-data tables in ONE off-main-thread task.
    /// Index i corresponds to tables[i]. A per-table failure is retained in Errors.
    /// </summary>
    public static System.Threading.Tasks.Task<UserDataPreDeserializeBatch> PreDeserializeBatchAsync((string tableName, string rawJson)[] tables)
    {
        // The null check runs before any task exists, so the caller gets this exception at the
        // call itself rather than when awaiting.
        if (tables == null)
            throw new ArgumentNullException(nameof(tables));
        // Every table is parsed one after another inside a single pool task, not one task per
        // table.
        return System.Threading.Tasks.Task.Run(() =>
        {
            var batch = new UserDataPreDeserializeBatch(tables.Length);
            for (var i = 0; i < tables.Length; ++i)
            {
                var rawJson = tables[i].rawJson;
                Type runtimeType;
                // A skipped entry leaves both Results[i] and Errors[i] null. Both null means
                // skipped, and a set Errors[i] means the parse failed.
                if (string.IsNullOrEmpty(rawJson)
                    || !s_newtonsoftTables.TryGetValue(tables[i].tableName, out runtimeType))
                    continue;
                // Catching per table keeps one bad payload from stopping the rest. For three
                // tables where the second is malformed, Results is [a, null, c] and Errors is
                // [null, ex, null].
                try
                {
                    batch.Results[i] = (UserData)JsonConvert.DeserializeObject(
                        rawJson, runtimeType, new LegacyUserDataConverter());
                }
                catch (Exception exception)
                {
                    batch.Errors[i] = exception;
                }
            }
            return batch;
        });
    }

    /// <summary>
    /// Holds two arrays sized to the input length and indexed in parallel with it. Only code in the
    /// same assembly can construct it.
    /// </summary>
    public sealed class UserDataPreDeserializeBatch
    {
        internal UserDataPreDeserializeBatch(int count)
        {
            this.Results = new UserData[count];
            this.Errors = new Exception[count];
        }
        public UserData[] Results { get; }
        public Exception[] Errors { get; }
    }
    #region 차트
    // Chart Data
    public sealed class PreparedChartGeneration
    {
        /// <summary>
        /// Stores each argument by plain assignment, so the dictionary and arrays stay shared with
        /// whoever passed them in.
        /// </summary>
        internal PreparedChartGeneration(
            string generation,
            Dictionary<string, object> chartTables,
            Chart.StringTable stringTable,
            int transactionTableLimitCount,
            int maxPassAccess,
            int maxPassMonster,
            Chart.LevelTable levelTable,
            Chart.LevelInfo[] levelSourceRows,
            Chart.LevelInfo[] levelRows,
            double[] levelCumulativeExp,
            PreparedChartIndexes indexes)
        {
            Generation = generation;
            ChartTables = chartTables;
            StringTable = stringTable;
            TransactionTableLimitCount = transactionTableLimitCount;
            MaxPassAccess = maxPassAccess;
            MaxPassMonster = maxPassMonster;
            LevelTable = levelTable;
            LevelSourceRows = levelSourceRows;
            LevelRows = levelRows;
            LevelCumulativeExp = levelCumulativeExp;
            Indexes = indexes;
        }

        public string Generation { get; }
        /// <summary>
        /// Adds one to the dictionary count, so a generation holding 10 chart tables reports 11. It
        /// throws if ChartTables was passed as null.
        /// </summary>
        public int TableCount => this.ChartTables.Count + 1;
        internal Dictionary<string, object> ChartTables { get; }
        internal Chart.StringTable StringTable { get; }
        internal int TransactionTableLimitCount { get; }
        internal int MaxPassAccess { get; }
        internal int MaxPassMonster { get; }
        internal Chart.LevelTable LevelTable { get; }
        internal LevelInfo[] LevelSourceRows { get; }
        internal LevelInfo[] LevelRows { get; }
        internal double[] LevelCumulativeExp { get; }
        internal PreparedChartIndexes Indexes { get; }
    }

    /// <summary>
    /// Lookup dictionaries keyed by an id, or by a tuple such as id and limit. There is no
    /// constructor, so every field starts null until assigned.
    /// </summary>
    internal sealed class PreparedChartIndexes
    {
        internal Dictionary<int, StageInfo> StageById;
        internal Dictionary<int, ShopInfo> ShopById;
        internal Dictionary<int, ShopInfo> ShopByEventLinkId;
        internal Dictionary<int, OfflineRewardInfo> OfflineById;
        internal Dictionary<int, RewardBuffInfo> RewardBuffById;
        internal Dictionary<(int Id, int Limit), SkillInfo> SkillByIdAndLimit;
        internal Dictionary<(PassType Type, int Category), PassInfoInfo> PassInfoByTypeAndCategory;
        internal Dictionary<(int Id, int Limit), WeaponInfo> WeaponByIdAndLimit;
        internal Dictionary<(int Id, int Limit), CoreInfo> CoreByIdAndLimit;
        internal Dictionary<(int Id, int Limit), RingInfo> RingByIdAndLimit;
    }

    private readonly Dictionary<long, CostumeInfo> costumeRowByIdLimit = new Dictionary<long, CostumeInfo>();
    private readonly Dictionary<int, int> costumeMaxLimitById = new Dictionary<int, int>();
    private readonly Dictionary<CostumeParts, int[]> costumeIdsByParts = new Dictionary<CostumeParts, int[]>();
    #endregion

    #region 테이블
    // Chart Data
    private Dictionary<string, object> chartDatas = new Dictionary<string, object>();
    // 다른 유저 데이터 정보.
    private Dictionary<string, Dictionary<string, object>> compareUserDatas = new Dictionary<string, Dictionary<string, object>>(); // key: nick, value: userData

    // User Data.
    private Dictionary<string, UserData> userDatas = new Dictionary<string, UserData>();

    //장비 리스트(배치 정보)
    private List<EquipmentList.Data> weaponList = new List<EquipmentList.Data>();
    private List<EquipmentList.Data> coreList = new List<EquipmentList.Data>();
    private List<EquipmentList.Data> ringList = new List<EquipmentList.Data>();

    //스킬 리스트(배치 정보)
    private List<SkillList.Data> skillList = new List<SkillList.Data>();
    private List<SkillBonusList.Data> skillBonusList = new List<SkillBonusList.Data>();

    //일반 던전 리스트(스테이지 종류)
    private Dictionary<int, List<StageSelectList.Data>> normalStageDatas = new Dictionary<int, List<StageSelectList.Data>>();

    //가챠 정보
    List<SummonList.Data> gachaDatas = new List<SummonList.Data>();
    int FirebaseGachaLogLimit = 5;
    readonly HashSet<int> exclusiveCostumeSetIds = new HashSet<int>();

    //정령 데이터
    List<PetList.Data> spiritList = new List<PetList.Data>();

    List<AvatarList.Data> avatarList = new List<AvatarList.Data>();

    private readonly MissionManager.MissionCountUpdate[] missionUpdatePair =
        new MissionManager.MissionCountUpdate[2];

    public string selfReportLog = "";
    #endregion

    static readonly ProfilerMarker OverEquipmentMarker = new ProfilerMarker( "Equipment.CheckOverEquipment");

    int[] costExcept = new int[] { 34, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47 };

    //코스튬 리스트
    List<CostumeList.Data> costumeDatasWeapon = new List<CostumeList.Data>();
    List<CostumeList.Data> costumeDatasHead = new List<CostumeList.Data>();
    List<CostumeList.Data> costumeDatasBody = new List<CostumeList.Data>();

    public class GuideMissionData
    {
        public int idx;
        public GuideMissionInfo info;
        public TutorialInfo[] tutorials;
        public double currentStep;
    }

	/// <summary>
	/// Maps a rate-up cost type to its gacha type and keeps the remaining time. For example,
	/// Gacha_Rate_Core gives GachaType.Core, and any other cost type gives None.
	/// </summary>
	public struct GachaRateUp
	{
        public Chart.GachaType gachaType;
		public int remainTime;

        public GachaRateUp(CostType costType,  int remainTime)
        {
            switch (costType)
            {
                case CostType.Gacha_Rate_Weapon:
                    gachaType = GachaType.Weapon;
                    break;
                case CostType.Gacha_Rate_Core:
                    gachaType = GachaType.Core;
                    break;
                case CostType.Gacha_Rate_Ring:
                    gachaType = GachaType.Ring;
                    break;
                case CostType.Gacha_Rate_Skill:
                    gachaType = GachaType.Skill;
                    break;
                case CostType.Gacha_Rate_Costume:
                    gachaType = GachaType.Costume;
                    break;
                case CostType.Gacha_Rate_Artifact:
                    gachaType = GachaType.Artifact;
                    break;
                default:
                    gachaType = GachaType.None;
                    break;
            }
            this.remainTime = remainTime;
        }
    }

    public sealed class OfflineRewardSnapshot
    {
        public int durationSeconds;
        public int durationMinutes;
        public List<CostItem.Data> rewardDatas;
    }

    /// <summary>
    /// A fixed window of seven days.
    /// </summary>
    public static readonly System.TimeSpan EventTableLookahead = System.TimeSpan.FromDays(7f);

    /// <summary>
    /// Maps a table name to the runtime type its JSON is parsed into, and several tables share
    /// EquipmentData. Both pre-parse methods only read this map, including from pool threads. A
    /// table absent here is never pre-parsed.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, System.Type> s_newtonsoftTables =
        new System.Collections.Generic.Dictionary<string, System.Type>
        {
            { "GrwothData", typeof(GrowthLevelData) },
            { "GrowthHighData", typeof(GrowthHighData) },
            { "GrowthLevelData", typeof(GrowthUpgradeData) },
            { "TreasureData", typeof(GrowthRuneData) },
            { "WeaponData", typeof(EquipmentData) },
            { "CoreData", typeof(EquipmentData) },
            { "RingData", typeof(EquipmentData) },
            { "StageData", typeof(StageData) },
            { "GachaData", typeof(GachaData) },
            { "FlameData", typeof(PetData) },
            { "AttendanceData", typeof(AttendanceData) },
            { "AvatarData", typeof(AvatarData) },
            { "MissionData", typeof(MissionData) },
            { "MailCouponHistory", typeof(RewardHistoryData) },
            { "RankData", typeof(RankData) },
            { "EventDailyData", typeof(EventDailyData) },
            { "GuildLocalData", typeof(GuildLocalData) },
            { "ArenaLocalData", typeof(ArenaLocalData) },
            { "FirstScoutData", typeof(FirstScoutData) },
            { "ArtifactData", typeof(ArtifactData) },
            { "CostumeData", typeof(EquipmentData) },
        };

    static readonly EventType[] SeasonTabEventTypes = new[]
    {
        EventType.Attendance,
        EventType.Reward,
        EventType.Mission,
        EventType.Minigame,
        EventType.Shop,
    };

    #region 천부병기
    public Dictionary<Chart.GachaType, int> currentGachaRateUp = new Dictionary<Chart.GachaType, int>();
    #endregion

    /// <summary>
    /// Starts at negative infinity, which is below every finite float value.
    /// </summary>
    float eventDailyEventCheckedAt = float.NegativeInfinity;
    readonly EventTableIsolation eventTableIsolation = new EventTableIsolation();

    /// <summary>
    /// Starts as an inverted range, from MaxValue to MinValue, so no DateTime lies between the two
    /// bounds until they are assigned.
    /// </summary>
    DateTime hottimeCacheFrom = DateTime.MaxValue;
    DateTime hottimeCacheUntil = DateTime.MinValue;

    readonly Dictionary<(GachaType, int, bool), GachaRateInfo> localGachaLinks = new Dictionary<(GachaType, int, bool), GachaRateInfo>();
    readonly Random localGachaRandom = new Random();

    readonly StatRowIndex<GrowthLevelInfo> growthLevelRowByStat = new StatRowIndex<GrowthLevelInfo>();
    readonly StatRowIndex<HighLevelInfo> highLevelRowByStat = new StatRowIndex<HighLevelInfo>();
    readonly StatRowIndex<GrowthUpgradeInfo> growthUpgradeRowByStat = new StatRowIndex<GrowthUpgradeInfo>();
    readonly StatRowIndex<GrowthRuneInfo> growthRuneRowByStat = new StatRowIndex<GrowthRuneInfo>();
    readonly StatRowIndex<PossesionListInfo> possesionRowByStat = new StatRowIndex<PossesionListInfo>();

    /// <summary>
    /// Maps each stat to one row of a table, caching by the identity of the rows array. Passing a
    /// different array rebuilds the cache, but changing the same array in place does not.
    /// </summary>
    private sealed class StatRowIndex<TRow> where TRow : class
    {
        private TRow[] source;
        private TRow[] byStat;

        public TRow Get(TRow[] rows, Chart.Stat stat, Func<TRow, Chart.Stat> statOf)
        {
            // A null table gives null without touching the cache.
            if (rows == null)
                return null;
            if (rows != source)
                Build(rows, statOf);
            int index = (int)stat;
            // Stats whose integer value falls outside the built table give null instead of
            // throwing.
            if (index < 0 || index >= byStat.Length)
                return null;
            return byStat[index];
        }

        private void Build(TRow[] rows, Func<TRow, Chart.Stat> statOf)
        {
            // The table has a fixed 78 slots, and a row whose stat index falls outside that range
            // is dropped.
            TRow[] table = new TRow[78];
            for (int i = 0; i < rows.Length; ++i)
            {
                TRow row = rows[i];
                if (row == null)
                    continue;
                int index = (int)statOf(row);
                // The first row for a stat wins. With rows A and B both mapping to stat 3, slot 3
                // holds A and B is ignored.
                if (index >= 0 && index < table.Length && table[index] == null)
                    table[index] = row;
            }
            // If statOf throws partway through, neither field changes and the next Get rebuilds
            // from the start.
            byStat = table;
            source = rows;
        }
    }

    /// <summary>
    /// Values are distinct bits so they can be combined, for example Growth | Dungeon is 5.
    /// </summary>
    [Flags]
    private enum PendingAlert
    {
        None = 0,
        Growth = 1,
        Equip = 2,
        Dungeon = 4,
    }
}

public class StatData
{
    public Chart.Stat type;
    public double value;
}

/// <summary>
/// Collects the tables changed by a repair and the total number of values reset.
/// WasCorruptionDetected is set on its own and not by RecordChangedTable.
/// </summary>
public sealed class UserDataCorruptionRepairResult
{
    public bool WasCorruptionDetected { get; internal set; }
    public int ResetValueCount { get; internal set; }
    public IReadOnlyList<UserData> ChangedTables => changedTables;

    internal void RecordChangedTable(UserData table, int resetValueCount)
    {
        // Null tables and zero or negative counts are ignored. Recording the same table twice,
        // with 2 then 3, lists it twice and brings ResetValueCount to 5.
        if (table == null || resetValueCount <= 0)
            return;

        changedTables.Add(table);
        ResetValueCount += resetValueCount;
    }

    private readonly List<UserData> changedTables = new List<UserData>();
}

public sealed class BattleScoreCombatRefreshScope : IDisposable
{
    /// <summary>
    /// The counter is static, so it is shared by every scope. Nested scopes keep IsSuppressed true
    /// until the outermost one is disposed.
    /// </summary>
    static int depth = 0;
    bool disposed = false;

    public static bool IsSuppressed => depth > 0;

    BattleScoreCombatRefreshScope()
    {
        depth++;
    }

    public static BattleScoreCombatRefreshScope Enter()
    {
        return new BattleScoreCombatRefreshScope();
    }

    public static BattleScoreCombatRefreshScope EnterIf( bool explicitRefreshGuaranteed)
    {
        // Returns null when the flag is false. A using statement over null skips Dispose, so
        // callers can wrap it unconditionally.
        return explicitRefreshGuaranteed ? Enter() : null;
    }

    public void Dispose()
    {
        // The flag makes repeat disposal harmless. Entering twice and disposing one scope twice
        // leaves depth at 1, not 0.
        if (disposed)
            return;

        disposed = true;
        depth--;
    }
}
