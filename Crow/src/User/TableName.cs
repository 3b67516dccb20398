/*
 * Collects the storage table names for user data as string constants, so callers refer to a member
 * rather than a raw name. Each member is a const, so its value is copied into every compiled
 * caller, and changing a string needs those callers recompiled.
 */
using UnityEngine;

namespace User
{
    /// <summary>
    /// Has no instance fields, so an instance carries nothing and only the constants matter.
    /// </summary>
    public struct TableName
    {
        public const string Player = "PlayerData";
        /// <summary>
        /// Readers and writers must match this stored string exactly as spelled, not the member
        /// name.
        /// </summary>
        public const string Growth = "GrwothData";
        public const string GrowthUpgrade = "GrowthLevelData";
        /// <summary>
        /// Several members map to strings unlike their names, such as GrowthRune to TreasureData
        /// and GrowthOption to JobData, so trace a table by its value.
        /// </summary>
        public const string GrowthRune = "TreasureData";
        public const string GrowthOption = "JobData";
        public const string Coin = "CoinData";
        public const string Stage = "StageData";
        public const string Weapon = "WeaponData";
        public const string Core = "CoreData";
        public const string Ring = "RingData";
        public const string Skill = "SkillData";
        public const string PeriodData = "PeriodicData";
        /// <summary>
        /// Resolves to StageJudgmentData, so the value, not the name, identifies the table.
        /// </summary>
        public const string StageMissionData = "StageJudgmentData";
        public const string GachaData = "GachaData";
        public const string Pet = "FlameData";
        public const string Pass = "PassData";
        public const string Shop = "ShopData";
        public const string Attendance = "AttendanceData";
        public const string Avatar = "AvatarData";
        /// <summary>
        /// Shares the value MissionData with NewMission below, so both members address one table.
        /// </summary>
        public const string Mission = "MissionData";
        public const string RewardHistory = "MailCouponHistory";
        public const string Rank = "RankData";
        public const string EventDaily = "EventDailyData";
        public const string GuildLocal = "GuildLocalData";
        public const string ArenaLocal = "ArenaLocalData";
        public const string FirstScout = "FirstScoutData";
        public const string CoinUse = "CoinUseData";
        public const string Costume = "CostumeData";
        public const string GrowthHigh = "GrowthHighData";
        public const string EventData = "EventData";
        public const string WhiteDay = "WhitedayData";
        public const string BuffData = "BuffData";
        public const string Artifact = "ArtifactData";
        public const string FamilyMonthData = "FamilyMonthData";
        public const string FlowerDayData = "FlowerDayData";
        /// <summary>
        /// Numbered members such as SummerEvent1 and SummerEvent2 hold distinct strings and so name
        /// separate tables.
        /// </summary>
        public const string SummerEvent1 = "SummerEvent1";
        public const string SummerEvent2 = "SummerEvent2";
        public const string FriendsData = "FriendsData";
        public const string KnightParts = "KnightPartsData";
        /// <summary>
        /// Same string as Mission, so writes through either member land in the same table.
        /// </summary>
        public const string NewMission = "MissionData";
        public const string FallEvent = "FallEvent";
        public const string HalloweenEvent = "HalloweenEvent";
        public const string ChristmasEvent = "ChristmasEvent";
        public const string ValentineEvent = "ValentineEvent";
        public const string NewSemester = "NewSemester";
        public const string WeddingEvent = "WeddingEvent";
        public const string WeddingEvent2 = "WeddingEvent2";
        public const string BalloonEvent = "BalloonEvent";
        public const string MartialArtsEvent = "MartialArtsEvent";
        public const string FallSemesterEvent = "FallSemesterEvent";
        public const string FairytaleEvent = "FairytaleEvent";
        public const string ArtEvent = "ArtEvent";
        public const string FishingEvent = "FishingEvent";
        public const string NewYearEvent2 = "NewYearEvent2";
        public const string DumplingEvent = "DumplingEvent";
        public const string BreadEvent = "BreadEvent";
        public const string MartialArtsEvent2 = "MartialArtsEvent2";
        public const string HealthEvent = "HealthEvent";
        public const string HealthEvent2 = "HealthEvent2";
    }
}
