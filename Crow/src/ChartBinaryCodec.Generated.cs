/*
 * Reads and writes chart tables in a compact binary form using explicit, field-by-field
 * BinaryReader and BinaryWriter calls. A table such as Chart.WeaponTable is stored as a
 * length-prefixed array of row slots. Each slot begins with a presence flag, and each row is a
 * fixed sequence of scalars, strings and length-prefixed arrays. Small sealed ICodec adapters wrap
 * each typed Write_/Read_ pair behind object-typed methods, so callers can handle any table
 * through one interface. ReadArrayLength, WriteArrayLength and ReadString are members of this
 * partial class, and the strict UTF-8 encoding, magic bytes and table-name list live here too.
 */
using System;
using System.IO;
using System.Collections.Generic;

// 테이블 바이너리 코덱. 리플렉션 없이 명시적 필드 I/O (IL2CPP 친화).
// enum 필드는 int 로 read/write 후 int→enum 캐스팅, 배열은 길이-접두 — 길이 -1 = null.
public static partial class ChartBinaryCodec
{
    /// <summary>
    /// Builds one row by pulling its fields off the stream in a fixed order. That order is the
    /// format: inserting, removing or reordering a read shifts every later field, so this row and
    /// every following row are misread. Each array block reads its length first. A negative length
    /// leaves the field null, zero gives an empty array, and n reads n elements. For example,
    /// length 3 on Possesion_Skill_Value consumes the prefix plus 3 × 8 = 24 bytes of doubles. Each
    /// array reads its own length, so the Possesion_Skill arrays are not held to a common size
    /// here.
    /// </summary>
    private static Chart.WeaponInfo Read_Chart_WeaponInfo(BinaryReader r) {
            var v = new Chart.WeaponInfo();
            // BinaryReader reads Int32, Single and Double values little-endian. A stream that ends
            // mid-row throws EndOfStreamException instead of returning a partial row.
            v.WeaponTable_Id = r.ReadInt32();
            // Strings go through the class's ReadString helper, not BinaryReader.ReadString, so
            // their length prefix and encoding are whatever that helper defines.
            v.Weapon_Desc = ReadString(r);
            v.Weapon_Resource = ReadString(r);
            // Grade, Tier, Limit, Max_Level and Level_Up_Price are five consecutive Int32 values,
            // 20 bytes in all, with no separators between them.
            v.Grade = r.ReadInt32();
            v.Tier = r.ReadInt32();
            v.Limit = r.ReadInt32();
            v.Max_Level = r.ReadInt32();
            v.Level_Up_Price = r.ReadInt32();
            // Level_Up_Price_Rate is read as a 4-byte Single. Reading it at any other width would
            // move the position by the difference, so the array length read next would come from
            // the wrong bytes.
            v.Level_Up_Price_Rate = r.ReadSingle();
            { var n = ReadArrayLength(r); v.Possesion_Skill = n < 0 ? null : new Chart.Stat[n]; for (int i = 0; i < n; i++) v.Possesion_Skill[i] = (Chart.Stat)r.ReadInt32(); };
            { var n = ReadArrayLength(r); v.Possesion_Skill_Value = n < 0 ? null : new double[n]; for (int i = 0; i < n; i++) v.Possesion_Skill_Value[i] = r.ReadDouble(); };
            { var n = ReadArrayLength(r); v.Possesion_Skill_Rate_Type = n < 0 ? null : new Chart.CalculateType[n]; for (int i = 0; i < n; i++) v.Possesion_Skill_Rate_Type[i] = (Chart.CalculateType)r.ReadInt32(); };
            { var n = ReadArrayLength(r); v.Possesion_Skill_Rate_Value = n < 0 ? null : new float[n]; for (int i = 0; i < n; i++) v.Possesion_Skill_Rate_Value[i] = r.ReadSingle(); };
            { var n = ReadArrayLength(r); v.Possesion_Skill_Max_Level = n < 0 ? null : new int[n]; for (int i = 0; i < n; i++) v.Possesion_Skill_Max_Level[i] = r.ReadInt32(); };
            // The Equip_ fields are single values with no length prefix: enum, double, enum,
            // float, int, or 4 + 8 + 4 + 4 + 4 = 24 bytes. Casting an Int32 to Chart.Stat or
            // Chart.CalculateType does not check that the number is a defined member, so an
            // unknown value passes through as an undefined enum value.
            v.Equip_Skill = (Chart.Stat)r.ReadInt32();
            v.Equip_Skill_Value = r.ReadDouble();
            v.Equip_Skill_Rate_Type = (Chart.CalculateType)r.ReadInt32();
            v.Equip_Skill_Rate_Value = r.ReadSingle();
            v.Equip_Skill_Max_Level = r.ReadInt32();
            { var n = ReadArrayLength(r); v.Limit_Skill = n < 0 ? null : new Chart.Stat[n]; for (int i = 0; i < n; i++) v.Limit_Skill[i] = (Chart.Stat)r.ReadInt32(); };
            { var n = ReadArrayLength(r); v.Limit_Skill_Value = n < 0 ? null : new double[n]; for (int i = 0; i < n; i++) v.Limit_Skill_Value[i] = r.ReadDouble(); };
            // Set_Group_Id is a plain Int32 placed between the Limit_Skill and Set_Skill arrays.
            // It is read only after both Limit_Skill lengths and all their elements have been
            // consumed.
            v.Set_Group_Id = r.ReadInt32();
            { var n = ReadArrayLength(r); v.Set_Skill = n < 0 ? null : new Chart.Stat[n]; for (int i = 0; i < n; i++) v.Set_Skill[i] = (Chart.Stat)r.ReadInt32(); };
            { var n = ReadArrayLength(r); v.Set_Skill_Value = n < 0 ? null : new float[n]; for (int i = 0; i < n; i++) v.Set_Skill_Value[i] = r.ReadSingle(); };
            // The row is returned only after every field has been read. An exception part-way
            // through leaves the reader positioned inside the row, so reading cannot resume at the
            // next row from that point.
            return v;
    }

    // sub-class 리스트 컬럼 대응: 행 객체들을 present 플래그+body 로 (null ⇄ 도메인 null 보존).
    private static void Write_Chart_WeaponTable(BinaryWriter w, Chart.WeaponTable v) {
            // WriteArrayLength receives the array itself, so the choice between a null marker and
            // a length is made there. Because v is dereferenced here, a null table throws
            // NullReferenceException before any byte is written.
            WriteArrayLength(w, v.rows);
            // This guard mirrors the reader. When rows is null no slots follow, and
            // Read_Chart_WeaponTable reads none because the length it gets back is negative.
            if (v.rows != null)
                for (int __i = 0; __i < v.rows.Length; __i++) {
                    // Each slot starts with a one-byte bool from BinaryWriter.Write(bool). So rows
                    // [A, null, B] become length 3, then true + A, false, true + B, and the null
                    // slot costs a single byte.
                    w.Write(v.rows[__i] != null);
                    // The body is written only after a true flag, which matches the reader: it
                    // reads a row body only when the flag it read is true.
                    if (v.rows[__i] != null) Write_Chart_WeaponInfo(w, v.rows[__i]);
                }
    }

    /// <summary>
    /// Rebuilds a table by reading the slot count, then for each slot a presence flag and, if set,
    /// a row. It is the exact inverse of Write_Chart_WeaponTable, so the two must change together
    /// or every later table in the stream is misread.
    /// </summary>
    private static Chart.WeaponTable Read_Chart_WeaponTable(BinaryReader r) {
            // Each call creates a fresh WeaponTable, so no state is shared between reads. rows
            // stays null when the length is negative and becomes an empty array when it is zero.
            var v = new Chart.WeaponTable();
            { var n = ReadArrayLength(r); v.rows = n < 0 ? null : new Chart.WeaponInfo[n]; for (int i = 0; i < n; i++) { bool __has = r.ReadBoolean(); v.rows[i] = __has ? Read_Chart_WeaponInfo(r) : null; } };
            // The table may come back with a null or empty rows array, as well as null entries for
            // absent slots, and callers need to handle all three.
            return v;
    }

    // UTF-8 strict: invalid sequences throw.
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
    // magic "CB1".
    private static readonly byte[] Magic = { 0x43, 0x42, 0x31 };

    /// <summary>
    /// Holds the table names in alphabetical order, wrapped by Array.AsReadOnly so holders of the
    /// list cannot replace its entries. The entries are bare names without the Table suffix that
    /// the Chart types and the adapter classes carry.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<string> GeneratedTableNames = System.Array.AsReadOnly(new string[] {
        "Artifact",
        "Attendance",
        "Avatar",
        "AvatarStage",
        "Coin",
        "CoinStage",
        "Const",
        "ContentsLock",
        "Core",
        "Costume",
        "CostumeBonus",
        "CostumeCombine",
        "CostumeStage",
        "Coupon",
        "DefenseStage",
        "Dungeon",
        "Enemy",
        "EquipmentStage",
        "EventAttendance",
        "EventInfo",
        "EventMinigame",
        "EventMission",
        "EventReward",
        "EventShop",
        "EventShopList",
        "ForbiddenWord",
        "GachaCatalog",
        "GachaRate",
        "GateStage",
        "GuideMission",
        "HighStatGrow",
        "HotTime",
        "IdleRankStage",
        "JobPossesionGacha",
        "JobStage",
        "KnightParts",
        "KnightPartsPoten",
        "Level",
        "LevelStatGrow",
        "Mission",
        "NewAttendance",
        "NewMission",
        "NewMissionBonus",
        "OfflineReward",
        "Pass",
        "PassInfo",
        "PossesionList",
        "RaidKnightInfo",
        "RaidKnightStage",
        "RandomBox",
        "RewardBuff",
        "Ring",
        "SetEffect",
        "Shop",
        "Skill",
        "SkillBonus",
        "SkillPotential",
        "SkillProduce",
        "SkillStage",
        "SpiritStat",
        "Stage",
        "StatGrow",
        "String",
        "StringArray",
        "SurpriseBox",
        "TimeZone",
        "Treasure",
        "TreasureStage",
        "Tutorial",
        "Weapon"
    });
    /// <summary>
    /// Adapts the typed ArtifactTable read/write pair to ICodec. It holds no fields, so one
    /// instance can serve any number of calls without carrying state between them.
    /// </summary>
    private sealed class Codec_Chart_ArtifactTable : ICodec
    {
        /// <summary>
        /// The cast to Chart.ArtifactTable throws InvalidCastException for any other table type
        /// before Write_Chart_ArtifactTable writes anything. A null passes the cast and reaches the
        /// typed writer unchanged.
        /// </summary>
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_ArtifactTable(w, (Chart.ArtifactTable)table); }
        /// <summary>
        /// Returns the table typed as object, so callers must cast it back to Chart.ArtifactTable
        /// to use its fields.
        /// </summary>
        public object Read(System.IO.BinaryReader r) { return Read_Chart_ArtifactTable(r); }
    }

    /// <summary>
    /// This adapter has the same shape as the Artifact one: Write casts and delegates, and Read
    /// only delegates. The attendance byte layout is therefore defined entirely by
    /// Write_Chart_AttendanceTable and Read_Chart_AttendanceTable.
    /// </summary>
    private sealed class Codec_Chart_AttendanceTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_AttendanceTable(w, (Chart.AttendanceTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_AttendanceTable(r); }
    }

    private sealed class Codec_Chart_AvatarTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_AvatarTable(w, (Chart.AvatarTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_AvatarTable(r); }
    }

    private sealed class Codec_Chart_CoinTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_CoinTable(w, (Chart.CoinTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_CoinTable(r); }
    }

    private sealed class Codec_Chart_ConstTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_ConstTable(w, (Chart.ConstTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_ConstTable(r); }
    }

    private sealed class Codec_Chart_ContentsLockTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_ContentsLockTable(w, (Chart.ContentsLockTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_ContentsLockTable(r); }
    }

    private sealed class Codec_Chart_CoreTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_CoreTable(w, (Chart.CoreTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_CoreTable(r); }
    }

    private sealed class Codec_Chart_CostumeBonusTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_CostumeBonusTable(w, (Chart.CostumeBonusTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_CostumeBonusTable(r); }
    }

    private sealed class Codec_Chart_CostumeCombineTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_CostumeCombineTable(w, (Chart.CostumeCombineTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_CostumeCombineTable(r); }
    }

    private sealed class Codec_Chart_CostumeSetEffectTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_CostumeSetEffectTable(w, (Chart.CostumeSetEffectTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_CostumeSetEffectTable(r); }
    }

    private sealed class Codec_Chart_CostumeTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_CostumeTable(w, (Chart.CostumeTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_CostumeTable(r); }
    }

    private sealed class Codec_Chart_CouponTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_CouponTable(w, (Chart.CouponTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_CouponTable(r); }
    }

    private sealed class Codec_Chart_DungeonTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_DungeonTable(w, (Chart.DungeonTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_DungeonTable(r); }
    }

    private sealed class Codec_Chart_EnemyTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EnemyTable(w, (Chart.EnemyTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EnemyTable(r); }
    }

    private sealed class Codec_Chart_EquipmentStageTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EquipmentStageTable(w, (Chart.EquipmentStageTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EquipmentStageTable(r); }
    }

    private sealed class Codec_Chart_EventAttendanceTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EventAttendanceTable(w, (Chart.EventAttendanceTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EventAttendanceTable(r); }
    }

    private sealed class Codec_Chart_EventInfoTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EventInfoTable(w, (Chart.EventInfoTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EventInfoTable(r); }
    }

    private sealed class Codec_Chart_EventMinigameTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EventMinigameTable(w, (Chart.EventMinigameTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EventMinigameTable(r); }
    }

    private sealed class Codec_Chart_EventMissionTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EventMissionTable(w, (Chart.EventMissionTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EventMissionTable(r); }
    }

    private sealed class Codec_Chart_EventPurchaseTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EventPurchaseTable(w, (Chart.EventPurchaseTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EventPurchaseTable(r); }
    }

    private sealed class Codec_Chart_EventRewardTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EventRewardTable(w, (Chart.EventRewardTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EventRewardTable(r); }
    }

    private sealed class Codec_Chart_EventShopTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_EventShopTable(w, (Chart.EventShopTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_EventShopTable(r); }
    }

    private sealed class Codec_Chart_ForbiddenWordTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_ForbiddenWordTable(w, (Chart.ForbiddenWordTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_ForbiddenWordTable(r); }
    }

    private sealed class Codec_Chart_GachaCatalogTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_GachaCatalogTable(w, (Chart.GachaCatalogTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_GachaCatalogTable(r); }
    }

    private sealed class Codec_Chart_GachaRateTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_GachaRateTable(w, (Chart.GachaRateTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_GachaRateTable(r); }
    }

    /// <summary>
    /// Every adapter is private and sealed, so only code inside ChartBinaryCodec can create one,
    /// and none can be subclassed to change how the cast and delegation behave.
    /// </summary>
    private sealed class Codec_Chart_GrowthLevelTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_GrowthLevelTable(w, (Chart.GrowthLevelTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_GrowthLevelTable(r); }
    }

    private sealed class Codec_Chart_GrowthOptionTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_GrowthOptionTable(w, (Chart.GrowthOptionTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_GrowthOptionTable(r); }
    }

    private sealed class Codec_Chart_GrowthRuneTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_GrowthRuneTable(w, (Chart.GrowthRuneTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_GrowthRuneTable(r); }
    }

    private sealed class Codec_Chart_GrowthUpgradeTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_GrowthUpgradeTable(w, (Chart.GrowthUpgradeTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_GrowthUpgradeTable(r); }
    }

    private sealed class Codec_Chart_GuideMissionTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_GuideMissionTable(w, (Chart.GuideMissionTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_GuideMissionTable(r); }
    }

    private sealed class Codec_Chart_HighLevelTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_HighLevelTable(w, (Chart.HighLevelTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_HighLevelTable(r); }
    }

    private sealed class Codec_Chart_HottimeTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_HottimeTable(w, (Chart.HottimeTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_HottimeTable(r); }
    }

    private sealed class Codec_Chart_JobStageTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_JobStageTable(w, (Chart.JobStageTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_JobStageTable(r); }
    }

    private sealed class Codec_Chart_KnightPartsPotenTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_KnightPartsPotenTable(w, (Chart.KnightPartsPotenTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_KnightPartsPotenTable(r); }
    }

    private sealed class Codec_Chart_KnightPartsTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_KnightPartsTable(w, (Chart.KnightPartsTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_KnightPartsTable(r); }
    }

    private sealed class Codec_Chart_LevelTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_LevelTable(w, (Chart.LevelTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_LevelTable(r); }
    }

    private sealed class Codec_Chart_MissionTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_MissionTable(w, (Chart.MissionTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_MissionTable(r); }
    }

    private sealed class Codec_Chart_NewAttendanceTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_NewAttendanceTable(w, (Chart.NewAttendanceTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_NewAttendanceTable(r); }
    }

    private sealed class Codec_Chart_NewMissionBonusTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_NewMissionBonusTable(w, (Chart.NewMissionBonusTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_NewMissionBonusTable(r); }
    }

    private sealed class Codec_Chart_NewMissionTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_NewMissionTable(w, (Chart.NewMissionTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_NewMissionTable(r); }
    }

    private sealed class Codec_Chart_OfflineRewardTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_OfflineRewardTable(w, (Chart.OfflineRewardTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_OfflineRewardTable(r); }
    }

    private sealed class Codec_Chart_PassInfoTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_PassInfoTable(w, (Chart.PassInfoTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_PassInfoTable(r); }
    }

    private sealed class Codec_Chart_PassTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_PassTable(w, (Chart.PassTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_PassTable(r); }
    }

    private sealed class Codec_Chart_PetTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_PetTable(w, (Chart.PetTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_PetTable(r); }
    }

    private sealed class Codec_Chart_PossesionListTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_PossesionListTable(w, (Chart.PossesionListTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_PossesionListTable(r); }
    }

    private sealed class Codec_Chart_RaidStageTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_RaidStageTable(w, (Chart.RaidStageTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_RaidStageTable(r); }
    }

    private sealed class Codec_Chart_RaidTimeTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_RaidTimeTable(w, (Chart.RaidTimeTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_RaidTimeTable(r); }
    }

    private sealed class Codec_Chart_RandomBoxTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_RandomBoxTable(w, (Chart.RandomBoxTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_RandomBoxTable(r); }
    }

    private sealed class Codec_Chart_RewardBuffTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_RewardBuffTable(w, (Chart.RewardBuffTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_RewardBuffTable(r); }
    }

    private sealed class Codec_Chart_RingTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_RingTable(w, (Chart.RingTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_RingTable(r); }
    }

    private sealed class Codec_Chart_ShopTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_ShopTable(w, (Chart.ShopTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_ShopTable(r); }
    }

    private sealed class Codec_Chart_SkillBonusTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_SkillBonusTable(w, (Chart.SkillBonusTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_SkillBonusTable(r); }
    }

    private sealed class Codec_Chart_SkillPotentialTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_SkillPotentialTable(w, (Chart.SkillPotentialTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_SkillPotentialTable(r); }
    }

    private sealed class Codec_Chart_SkillProduceTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_SkillProduceTable(w, (Chart.SkillProduceTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_SkillProduceTable(r); }
    }

    private sealed class Codec_Chart_SkillTable : ICodec
    {
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_SkillTable(w, (Chart.SkillTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_SkillTable(r); }
    }

    /// <summary>
    /// Like each adapter above, this one only casts and delegates, so all StageTable encoding lives
    /// in Write_Chart_StageTable and Read_Chart_StageTable.
    /// </summary>
    private sealed class Codec_Chart_StageTable : ICodec
    {
        /// <summary>
        /// Passing a WeaponTable or any other table here fails at the cast with
        /// InvalidCastException, rather than writing one table's data in another table's layout.
        /// </summary>
        public void Write(System.IO.BinaryWriter w, object table) { Write_Chart_StageTable(w, (Chart.StageTable)table); }
        public object Read(System.IO.BinaryReader r) { return Read_Chart_StageTable(r); }
    }
}
