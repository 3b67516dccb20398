/*
 * Plain container for one player's saved progress, with no behaviour of its own. Scalar fields
 * start at zero, false or null, except level, currentChapter, currentStage and attendanceStep,
 * which start at 1. attendanceCheckDay starts as an empty string. Every collection is created
 * empty at construction, so readers can test or add keys without null checks unless some code
 * replaces a field with null.
 */
using System.Collections.Generic;
using static GameData;

public class PlayerDataAA
{
    public string id;
    public string nickName;
    public double exp;
    public int level = 1;
    public double coin;
    public double gem;
    public bool tutorial;
    public int clearChapter;
    public int clearStage;
    public bool repeatStage;
    public double comulativeKills;
    public long playTime;
    /// <summary>
    /// A missing key means there is no entry, not zero, so readers must use TryGetValue or
    /// ContainsKey before indexing.
    /// </summary>
    public Dictionary<CostType, double> hasResource = new Dictionary<CostType, double>();
    public Dictionary<int, int> dungeonTicket = new Dictionary<int, int>();
    public Dictionary<int, int> hasCharacter = new Dictionary<int, int>();
    public Dictionary<int, int> hasEquipmentCount = new Dictionary<int, int>();
    public Dictionary<int, int> hasAccountSkill = new Dictionary<int, int>();
    public Dictionary<int, int> hasEquipmentFragment = new Dictionary<int, int>();
    public Dictionary<int, int> hasRewardBox = new Dictionary<int, int>();
    public int currentChapter = 1;
    public int currentStage = 1;
    /// <summary>
    /// Nested maps create only the outer dictionary. Code writing skillLevel[a][b] must first add
    /// the inner dictionary for a; otherwise reading skillLevel[a] throws KeyNotFoundException.
    /// </summary>
    public Dictionary<int, Dictionary<int, int>> skillLevel = new Dictionary<int, Dictionary<int, int>>();
    public Dictionary<int, Dictionary<UpgradeAbility, int>> characterLevel = new Dictionary<int, Dictionary<UpgradeAbility, int>>();
    public Dictionary<int, int> characterGrade = new Dictionary<int, int>();
    public List<int> deployCharacters = new List<int>();

    public Dictionary<int, int> characterUpgradeLevel = new Dictionary<int, int>();
    public Dictionary<int, int> characterUpgradePoint = new Dictionary<int, int>();
    public Dictionary<int, int> characterUpgradeUsePoint = new Dictionary<int, int>();
    public Dictionary<int, Dictionary<UpgradeAbility, int>> characterUpgradeStatLevel = new Dictionary<int, Dictionary<UpgradeAbility, int>>();

    public Dictionary<int, int> characterRankupLevel = new Dictionary<int, int>();
    public Dictionary<int, int> characterCurrentOptionTab = new Dictionary<int, int>();
    /// <summary>
    /// This field is three levels deep. Neither the inner dictionaries nor the lists exist until
    /// code adds them for a key.
    /// </summary>
    public Dictionary<int, Dictionary<int, List<RankupOption>>> characterRankupOptions = new Dictionary<int, Dictionary<int, List<RankupOption>>>();
    public Dictionary<int, Dictionary<int, Dictionary<UpgradeAbility, int>>> characterRankupAbilityLevel = new Dictionary<int, Dictionary<int, Dictionary<UpgradeAbility, int>>>();

    public Dictionary<EquipmentType, int> equippedEquipment = new Dictionary<EquipmentType, int>();
    public Dictionary<int, int> equipmentUpgradeLevel = new Dictionary<int, int>();
    public Dictionary<int, int> equipmentRankupLevel = new Dictionary<int, int>();
    public Dictionary<int, List<EquipmentOption>> equipmentOptions = new Dictionary<int, List<EquipmentOption>>();

    public Dictionary<SummonType, int> summonExp = new Dictionary<SummonType, int>();
    /// <summary>
    /// This is a list, so the same id can be added twice unless callers check Contains first.
    /// </summary>
    public List<int> summonRewardedId = new List<int>();
    public Dictionary<int, int> summonCount = new Dictionary<int, int>();
    public Dictionary<SummonType, int> summonTypeCount = new Dictionary<SummonType, int>();

    /// <summary>
    /// Like skillLevel, inventory needs its inner dictionary created for each outer key before
    /// values can be stored.
    /// </summary>
    public Dictionary<int, Dictionary<int, int>> inventory = new Dictionary<int, Dictionary<int, int>>();

    // Attendance Reward
    public string attendanceCheckDay = "";
    public List<int> attendanceRewardIdx = new List<int>();
    public List<int> attendanceRewardIdxAd = new List<int>();
    public int attendanceStep = 1;

    public int attendanceCount;

    // summon mileage
    public Dictionary<SummonType, int> summonMileageRewardedLevel = new Dictionary<SummonType, int>();

    // account skill
    public Dictionary<int, Dictionary<int, int>> accountSkillDeploy = new Dictionary<int, Dictionary<int, int>>();
    public Dictionary<int, int> accountSkillUpgrade = new Dictionary<int, int>();
    public Dictionary<int, int> accountSkillRankup = new Dictionary<int, int>();
    public int accountSkillTab;
    public int accountSkillOpenSlot;

    // Dungeon
    public Dictionary<int, int> dungeonClearStage = new Dictionary<int, int>();
    public Dictionary<int, int> dungeonCurrentStage = new Dictionary<int, int>();
    public Dictionary<int, int> buyFreeCount = new Dictionary<int, int>();

    /// <summary>
    /// Stored as a long, like playTime; nothing in this class sets or updates it.
    /// </summary>
    public long lastOnlineTime;
}
