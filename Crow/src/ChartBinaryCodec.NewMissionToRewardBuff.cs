/*
 * Reads and writes chart tables to and from a binary stream, one table per Write_/Read_ pair, each
 * holding a rows array of records with their own Write_/Read_ pair. A table method writes the row
 * count, then a presence flag per row, and passes only the non-null rows to the record method. A
 * record method writes its fields in a fixed order: enums cast to int, strings through WriteString
 * and ReadString, and arrays as a length from WriteArrayLength followed by the elements. The
 * stream holds no field names, tags or version, so the byte order is the only contract. Every
 * reader must take the same fields, in the same order and at the same widths, as its writer, or
 * all later bytes are misread.
 */
using System;
using System.IO;

public static partial class ChartBinaryCodec
{
    /// <summary>
    /// Writes the fields in the order Read_Chart_NewMissionBonusInfo reads them. The reader takes
    /// five Int32 values and then one Double, so this side must emit those widths in that sequence.
    /// </summary>
    private static void Write_Chart_NewMissionBonusInfo(BinaryWriter w, Chart.NewMissionBonusInfo v)
    {
        w.Write(v.NewMissionBonusTable_Id);
        w.Write(v.Target_Value);
        // Enums go out as their int value and are cast back on read. A number with no named enum
        // member therefore comes through the round trip unchanged and is not rejected.
        w.Write((int)v.Bonus_Product_Type);
        w.Write((int)v.Bonus_Reward_Type);
        w.Write(v.Bonus_Reward_Id);
        w.Write(v.Bonus_Reward_Value);
    }

    /// <summary>
    /// Builds a fresh record and fills it in writer order. If the stream ends partway through,
    /// BinaryReader throws EndOfStreamException and no partial record is returned.
    /// </summary>
    private static Chart.NewMissionBonusInfo Read_Chart_NewMissionBonusInfo(BinaryReader r)
    {
        var v = new Chart.NewMissionBonusInfo();
        v.NewMissionBonusTable_Id = r.ReadInt32();
        v.Target_Value = r.ReadInt32();
        v.Bonus_Product_Type = (CostItem.Type)r.ReadInt32();
        v.Bonus_Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Bonus_Reward_Id = r.ReadInt32();
        // The reward value is the only 8-byte field in this record; reading it with ReadInt32
        // would leave four bytes unread and shift the next row.
        v.Bonus_Reward_Value = r.ReadDouble();
        return v;
    }

    /// <summary>
    /// Layout is the row count, then for each row a one-byte bool flag and, only when the flag is
    /// true, that row's fields. Example: rows = {A, null, B} becomes count 3, true plus A, false,
    /// true plus B.
    /// </summary>
    private static void Write_Chart_NewMissionBonusTable(BinaryWriter w, Chart.NewMissionBonusTable v)
    {
        WriteArrayLength(w, v.rows);
        // When rows is null, nothing follows the length. The reader makes no row reads for a count
        // of zero or less.
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                // The flag keeps null slots in place, so row positions match after reading; in the
                // {A, null, B} example, B comes back at index 2.
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_NewMissionBonusInfo(w, v.rows[i]);
            }
        }
    }

    private static Chart.NewMissionBonusTable Read_Chart_NewMissionBonusTable(BinaryReader r)
    {
        var v = new Chart.NewMissionBonusTable();
        // Any negative count yields a null rows array and the loop below does not run. A count of
        // 0 yields an empty array, so null and empty remain different on read.
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.NewMissionBonusInfo[c];
        for (int i = 0; i < c; i++)
        {
            // The flag is read before the row, matching the writer. A false flag leaves the slot
            // null and consumes no record bytes.
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_NewMissionBonusInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// This record mixes Int32s, a bool, Doubles and two strings. Inserting or reordering any field
    /// here shifts every later read in Read_Chart_NewMissionInfo.
    /// </summary>
    private static void Write_Chart_NewMissionInfo(BinaryWriter w, Chart.NewMissionInfo v)
    {
        w.Write(v.NewMissionTable_Id);
        // Date travels as a plain Int32, not a string, judging by the ReadInt32 that reads it
        // back.
        w.Write(v.Date);
        WriteString(w, v.Name);
        w.Write((int)v.Mission_Type);
        w.Write(v.Mission_Id);
        w.Write(v.Mission_Value);
        // Count_Check is a bool and takes one byte from BinaryWriter.Write(bool); ReadBoolean
        // reads it back.
        w.Write(v.Count_Check);
        w.Write((int)v.Normal_Product_Type);
        w.Write((int)v.Normal_Reward_Type);
        w.Write(v.Normal_Reward_Id);
        w.Write(v.Normal_Reward_Value);
        w.Write(v.Bonus_Value);
        WriteString(w, v.Mission_Desc);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// Mirrors Write_Chart_NewMissionInfo field for field. Name and Mission_Desc come back through
    /// ReadString at the same positions where WriteString wrote them.
    /// </summary>
    private static Chart.NewMissionInfo Read_Chart_NewMissionInfo(BinaryReader r)
    {
        var v = new Chart.NewMissionInfo();
        v.NewMissionTable_Id = r.ReadInt32();
        v.Date = r.ReadInt32();
        v.Name = ReadString(r);
        v.Mission_Type = (Chart.MissionType)r.ReadInt32();
        v.Mission_Id = r.ReadInt32();
        v.Mission_Value = r.ReadDouble();
        v.Count_Check = r.ReadBoolean();
        v.Normal_Product_Type = (CostItem.Type)r.ReadInt32();
        v.Normal_Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Normal_Reward_Id = r.ReadInt32();
        v.Normal_Reward_Value = r.ReadDouble();
        v.Bonus_Value = r.ReadInt32();
        v.Mission_Desc = ReadString(r);
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Same count, flag and row layout as the bonus table writer, applied to NewMissionInfo rows.
    /// </summary>
    private static void Write_Chart_NewMissionTable(BinaryWriter w, Chart.NewMissionTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_NewMissionInfo(w, v.rows[i]);
            }
        }
    }

    private static Chart.NewMissionTable Read_Chart_NewMissionTable(BinaryReader r)
    {
        var v = new Chart.NewMissionTable();
        // A negative count means null rows; otherwise one flag and, where set, one record are read
        // per slot.
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.NewMissionInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_NewMissionInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// Writes the description string second, between two numeric fields. Its length depends on
    /// WriteString, so later field offsets vary from row to row and can only be found by reading in
    /// order.
    /// </summary>
    private static void Write_Chart_OfflineRewardInfo(BinaryWriter w, Chart.OfflineRewardInfo v)
    {
        w.Write(v.OfflineRewardTable_ID);
        WriteString(w, v.OfflineMission_Desc);
        w.Write((int)v.OfflineMission_Type);
        w.Write(v.OfflineMission_Id);
        w.Write(v.OfflineMission_Value);
        w.Write(v.OfflineReward_Enemy_Per_Minute);
        w.Write(v.OfflineReward_Time);
        // The possession type is read back as Chart.Stat, so the int written here must hold a
        // value of that enum.
        w.Write((int)v.OfflineReward_Possesion_Type);
        w.Write(v.OfflineReward_Possesion_Value);
    }

    /// <summary>
    /// Reads in writer order: the ID, the description, the mission fields, two Int32 reward
    /// settings, then the Stat enum and its Double value.
    /// </summary>
    private static Chart.OfflineRewardInfo Read_Chart_OfflineRewardInfo(BinaryReader r)
    {
        var v = new Chart.OfflineRewardInfo();
        v.OfflineRewardTable_ID = r.ReadInt32();
        v.OfflineMission_Desc = ReadString(r);
        v.OfflineMission_Type = (Chart.MissionType)r.ReadInt32();
        v.OfflineMission_Id = r.ReadInt32();
        v.OfflineMission_Value = r.ReadDouble();
        v.OfflineReward_Enemy_Per_Minute = r.ReadInt32();
        v.OfflineReward_Time = r.ReadInt32();
        v.OfflineReward_Possesion_Type = (Chart.Stat)r.ReadInt32();
        v.OfflineReward_Possesion_Value = r.ReadDouble();
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional OfflineRewardInfo for each slot.
    /// </summary>
    private static void Write_Chart_OfflineRewardTable(BinaryWriter w, Chart.OfflineRewardTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_OfflineRewardInfo(w, v.rows[i]);
            }
        }
    }

    private static Chart.OfflineRewardTable Read_Chart_OfflineRewardTable(BinaryReader r)
    {
        var v = new Chart.OfflineRewardTable();
        // A negative count gives null rows; a count of zero gives an empty array.
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.OfflineRewardInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_OfflineRewardInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// After the header come four reward type/value pairs in this order: normal, ads, purchase,
    /// purchase 2. Each type is an int and each value is read back as a Double.
    /// </summary>
    private static void Write_Chart_PassInfo(BinaryWriter w, Chart.PassInfo v)
    {
        w.Write(v.PassTable_Id);
        w.Write((int)v.Pass_Type);
        w.Write(v.Pass_Category);
        w.Write(v.Mission_Value);
        w.Write((int)v.Normal_Reward_Type);
        w.Write(v.Normal_Reward_Value);
        w.Write((int)v.Ads_Reward_Type);
        w.Write(v.Ads_Reward_Value);
        w.Write((int)v.Purchase_Reward_Type);
        w.Write(v.Purchase_Reward_Value);
        w.Write((int)v.Purchase_Reward_Type_2);
        w.Write(v.Purchase_Reward_Value_2);
    }

    /// <summary>
    /// Reads the pairs in the same order they were written. Swapping two pairs here would assign
    /// each reward to the wrong slot without any error.
    /// </summary>
    private static Chart.PassInfo Read_Chart_PassInfo(BinaryReader r)
    {
        var v = new Chart.PassInfo();
        v.PassTable_Id = r.ReadInt32();
        v.Pass_Type = (Chart.PassType)r.ReadInt32();
        v.Pass_Category = r.ReadInt32();
        v.Mission_Value = r.ReadInt32();
        v.Normal_Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Normal_Reward_Value = r.ReadDouble();
        v.Ads_Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Ads_Reward_Value = r.ReadDouble();
        v.Purchase_Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Purchase_Reward_Value = r.ReadDouble();
        v.Purchase_Reward_Type_2 = (Chart.CostType)r.ReadInt32();
        v.Purchase_Reward_Value_2 = r.ReadDouble();
        return v;
    }

    /// <summary>
    /// Reset_Type is read back with ReadBoolean, so it takes one byte. The record ends with a
    /// variable-length id array.
    /// </summary>
    private static void Write_Chart_PassInfoInfo(BinaryWriter w, Chart.PassInfoInfo v)
    {
        w.Write(v.PassInfoTable_Id);
        w.Write((int)v.Pass_Type);
        w.Write(v.Category);
        WriteString(w, v.Name);
        w.Write((int)v.Mission_Type);
        w.Write((int)v.Popup_Type);
        w.Write(v.Reset_Type);
        w.Write(v.Sort_idx);
        // ShopTable_Id is written as its length followed by that many Int32 values.
        WriteArrayLength(w, v.ShopTable_Id);
        if (v.ShopTable_Id != null) { for (int i = 0; i < v.ShopTable_Id.Length; i++) w.Write(v.ShopTable_Id[i]); }
    }

    /// <summary>
    /// Reads the fixed fields, then the id array, which the writer placed last.
    /// </summary>
    private static Chart.PassInfoInfo Read_Chart_PassInfoInfo(BinaryReader r)
    {
        var v = new Chart.PassInfoInfo();
        v.PassInfoTable_Id = r.ReadInt32();
        v.Pass_Type = (Chart.PassType)r.ReadInt32();
        v.Category = r.ReadInt32();
        v.Name = ReadString(r);
        v.Mission_Type = (Chart.MissionType)r.ReadInt32();
        v.Popup_Type = (Chart.PassPopupType)r.ReadInt32();
        v.Reset_Type = r.ReadBoolean();
        v.Sort_idx = r.ReadInt32();
        // A negative n1 gives a null array and skips the loop. A null array on the write side is
        // followed by no elements.
        int n1 = ReadArrayLength(r); v.ShopTable_Id = n1 < 0 ? null : new System.Int32[n1];
        for (int i = 0; i < n1; i++) v.ShopTable_Id[i] = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional PassInfoInfo for each slot.
    /// </summary>
    private static void Write_Chart_PassInfoTable(BinaryWriter w, Chart.PassInfoTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_PassInfoInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one PassInfoInfo.
    /// </summary>
    private static Chart.PassInfoTable Read_Chart_PassInfoTable(BinaryReader r)
    {
        var v = new Chart.PassInfoTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.PassInfoInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_PassInfoInfo(r) : null;
        }
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional PassInfo for each slot.
    /// </summary>
    private static void Write_Chart_PassTable(BinaryWriter w, Chart.PassTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_PassInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one PassInfo.
    /// </summary>
    private static Chart.PassTable Read_Chart_PassTable(BinaryReader r)
    {
        var v = new Chart.PassTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.PassInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_PassInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// Unlock_Spirit_Id and Unlock_Spirit_Level each carry their own length, so the codec does not
    /// require them to be the same size. For example, lengths 2 and 3 come back as 2 and 3.
    /// </summary>
    private static void Write_Chart_PetInfo(BinaryWriter w, Chart.PetInfo v)
    {
        w.Write(v.Spirit_Id);
        w.Write((int)v.Passive_Skill);
        w.Write(v.Max_Level);
        WriteArrayLength(w, v.Unlock_Spirit_Id);
        if (v.Unlock_Spirit_Id != null) { for (int i = 0; i < v.Unlock_Spirit_Id.Length; i++) w.Write(v.Unlock_Spirit_Id[i]); }
        WriteArrayLength(w, v.Unlock_Spirit_Level);
        if (v.Unlock_Spirit_Level != null) { for (int i = 0; i < v.Unlock_Spirit_Level.Length; i++) w.Write(v.Unlock_Spirit_Level[i]); }
        // Four Double price and value fields follow the two arrays, then the stat name string and
        // the sort index.
        w.Write(v.Unlock_Passive_Skill_Price_Value);
        w.Write(v.Unlock_Passive_Skill_Value);
        w.Write(v.Passive_Skill_Price_Value);
        w.Write(v.Passive_Skill_Increase_Value);
        WriteString(w, v.SpiritStat_Name);
        w.Write(v.Sort_Index);
    }

    /// <summary>
    /// The two array reads must stay in the same order as the two array writes, since nothing in
    /// the stream labels which array comes next.
    /// </summary>
    private static Chart.PetInfo Read_Chart_PetInfo(BinaryReader r)
    {
        var v = new Chart.PetInfo();
        v.Spirit_Id = r.ReadInt32();
        // Passive_Skill is read back as Chart.Stat from its int form.
        v.Passive_Skill = (Chart.Stat)r.ReadInt32();
        v.Max_Level = r.ReadInt32();
        int n0 = ReadArrayLength(r); v.Unlock_Spirit_Id = n0 < 0 ? null : new System.Int32[n0];
        for (int i = 0; i < n0; i++) v.Unlock_Spirit_Id[i] = r.ReadInt32();
        int n1 = ReadArrayLength(r); v.Unlock_Spirit_Level = n1 < 0 ? null : new System.Int32[n1];
        for (int i = 0; i < n1; i++) v.Unlock_Spirit_Level[i] = r.ReadInt32();
        v.Unlock_Passive_Skill_Price_Value = r.ReadDouble();
        v.Unlock_Passive_Skill_Value = r.ReadDouble();
        v.Passive_Skill_Price_Value = r.ReadDouble();
        v.Passive_Skill_Increase_Value = r.ReadDouble();
        v.SpiritStat_Name = ReadString(r);
        v.Sort_Index = r.ReadInt32();
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional PetInfo for each slot.
    /// </summary>
    private static void Write_Chart_PetTable(BinaryWriter w, Chart.PetTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_PetInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one PetInfo.
    /// </summary>
    private static Chart.PetTable Read_Chart_PetTable(BinaryReader r)
    {
        var v = new Chart.PetTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.PetInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_PetInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// The record layout is Int32, enum as Int32, bool, Int32, bool. Each bool takes one byte.
    /// </summary>
    private static void Write_Chart_PossesionListInfo(BinaryWriter w, Chart.PossesionListInfo v)
    {
        w.Write(v.PossesionList_Id);
        w.Write((int)v.PossesionList);
        w.Write(v.Mark_Percent);
        w.Write(v.Data_Round);
        w.Write(v.Profile_View);
    }

    /// <summary>
    /// Reads the five fields in the writer's order; the two bools come back through ReadBoolean.
    /// </summary>
    private static Chart.PossesionListInfo Read_Chart_PossesionListInfo(BinaryReader r)
    {
        var v = new Chart.PossesionListInfo();
        v.PossesionList_Id = r.ReadInt32();
        v.PossesionList = (Chart.Stat)r.ReadInt32();
        v.Mark_Percent = r.ReadBoolean();
        v.Data_Round = r.ReadInt32();
        v.Profile_View = r.ReadBoolean();
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional PossesionListInfo for each slot.
    /// </summary>
    private static void Write_Chart_PossesionListTable(BinaryWriter w, Chart.PossesionListTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_PossesionListInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one PossesionListInfo.
    /// </summary>
    private static Chart.PossesionListTable Read_Chart_PossesionListTable(BinaryReader r)
    {
        var v = new Chart.PossesionListTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.PossesionListInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_PossesionListInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// The largest record here holds nine arrays between its scalar fields, and each array carries
    /// its own length. The enemy attack arrays (type, percent, damage, speed) and the reward arrays
    /// are not checked for matching lengths by this code.
    /// </summary>
    private static void Write_Chart_RaidStageInfo(BinaryWriter w, Chart.RaidStageInfo v)
    {
        w.Write(v.RaidKnightStage_Id);
        w.Write(v.Chapter_Info);
        w.Write(v.Step);
        w.Write((int)v.Stage_Type);
        w.Write(v.Stage_Limit_Time);
        WriteArrayLength(w, v.Skill_Resistance);
        // Enum arrays are written one element at a time as ints, matching the casts done per
        // element on read.
        if (v.Skill_Resistance != null) { for (int i = 0; i < v.Skill_Resistance.Length; i++) w.Write((int)v.Skill_Resistance[i]); }
        w.Write(v.Enemy_Id);
        w.Write(v.Enemy_Attack_Delay);
        WriteArrayLength(w, v.Enemy_Attack_Type);
        if (v.Enemy_Attack_Type != null) { for (int i = 0; i < v.Enemy_Attack_Type.Length; i++) w.Write((int)v.Enemy_Attack_Type[i]); }
        WriteArrayLength(w, v.Enemy_Attack_Percent);
        if (v.Enemy_Attack_Percent != null) { for (int i = 0; i < v.Enemy_Attack_Percent.Length; i++) w.Write(v.Enemy_Attack_Percent[i]); }
        WriteArrayLength(w, v.Enemy_Attack_Damage);
        if (v.Enemy_Attack_Damage != null) { for (int i = 0; i < v.Enemy_Attack_Damage.Length; i++) w.Write(v.Enemy_Attack_Damage[i]); }
        WriteArrayLength(w, v.Enemy_Attack_Speed);
        if (v.Enemy_Attack_Speed != null) { for (int i = 0; i < v.Enemy_Attack_Speed.Length; i++) w.Write(v.Enemy_Attack_Speed[i]); }
        // Enemy_Damage and Enemy_Hp are read back as Doubles, 8 bytes each. The attack delay, the
        // percent, damage and speed arrays and the two resistance fields are read back as Singles,
        // 4 bytes each.
        w.Write(v.Enemy_Damage);
        w.Write(v.Enemy_Hp);
        WriteArrayLength(w, v.Reward_Parts_Type);
        // Reward_Parts_Type elements are read back with ReadInt32, and no enum cast is applied to
        // them.
        if (v.Reward_Parts_Type != null) { for (int i = 0; i < v.Reward_Parts_Type.Length; i++) w.Write(v.Reward_Parts_Type[i]); }
        WriteArrayLength(w, v.Reward_Parts_Per);
        if (v.Reward_Parts_Per != null) { for (int i = 0; i < v.Reward_Parts_Per.Length; i++) w.Write(v.Reward_Parts_Per[i]); }
        WriteArrayLength(w, v.Reward_Type);
        if (v.Reward_Type != null) { for (int i = 0; i < v.Reward_Type.Length; i++) w.Write((int)v.Reward_Type[i]); }
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) { for (int i = 0; i < v.Reward_Value.Length; i++) w.Write(v.Reward_Value[i]); }
        // Map_Img is written after all arrays and before the last bool and two Singles, so it can
        // only be found by reading every earlier field in order.
        WriteString(w, v.Map_Img);
        w.Write(v.Skill_Cool_Reset);
        w.Write(v.Resistance_Rate);
        w.Write(v.Resistance_Damage);
    }

    /// <summary>
    /// Each array is read as its length, then that many elements, with the element width taken from
    /// the matching writer loop. A negative length gives a null array and no elements.
    /// </summary>
    private static Chart.RaidStageInfo Read_Chart_RaidStageInfo(BinaryReader r)
    {
        var v = new Chart.RaidStageInfo();
        v.RaidKnightStage_Id = r.ReadInt32();
        v.Chapter_Info = r.ReadInt32();
        v.Step = r.ReadInt32();
        v.Stage_Type = (Chart.StageType)r.ReadInt32();
        v.Stage_Limit_Time = r.ReadInt32();
        int n5 = ReadArrayLength(r); v.Skill_Resistance = n5 < 0 ? null : new Chart.SkillAttribute[n5];
        for (int i = 0; i < n5; i++) v.Skill_Resistance[i] = (Chart.SkillAttribute)r.ReadInt32();
        v.Enemy_Id = r.ReadInt32();
        // Reading a Double where the writer wrote a Single would take four extra bytes and
        // misalign every later field, so the widths here must stay as they are.
        v.Enemy_Attack_Delay = r.ReadSingle();
        int n6 = ReadArrayLength(r); v.Enemy_Attack_Type = n6 < 0 ? null : new Chart.RaidBossAttackType[n6];
        for (int i = 0; i < n6; i++) v.Enemy_Attack_Type[i] = (Chart.RaidBossAttackType)r.ReadInt32();
        int n7 = ReadArrayLength(r); v.Enemy_Attack_Percent = n7 < 0 ? null : new System.Single[n7];
        for (int i = 0; i < n7; i++) v.Enemy_Attack_Percent[i] = r.ReadSingle();
        int n8 = ReadArrayLength(r); v.Enemy_Attack_Damage = n8 < 0 ? null : new System.Single[n8];
        for (int i = 0; i < n8; i++) v.Enemy_Attack_Damage[i] = r.ReadSingle();
        int n9 = ReadArrayLength(r); v.Enemy_Attack_Speed = n9 < 0 ? null : new System.Single[n9];
        for (int i = 0; i < n9; i++) v.Enemy_Attack_Speed[i] = r.ReadSingle();
        v.Enemy_Damage = r.ReadDouble();
        v.Enemy_Hp = r.ReadDouble();
        int n13 = ReadArrayLength(r); v.Reward_Parts_Type = n13 < 0 ? null : new System.Int32[n13];
        for (int i = 0; i < n13; i++) v.Reward_Parts_Type[i] = r.ReadInt32();
        int n14 = ReadArrayLength(r); v.Reward_Parts_Per = n14 < 0 ? null : new System.Single[n14];
        for (int i = 0; i < n14; i++) v.Reward_Parts_Per[i] = r.ReadSingle();
        int n15 = ReadArrayLength(r); v.Reward_Type = n15 < 0 ? null : new Chart.CostType[n15];
        for (int i = 0; i < n15; i++) v.Reward_Type[i] = (Chart.CostType)r.ReadInt32();
        int n16 = ReadArrayLength(r); v.Reward_Value = n16 < 0 ? null : new System.Double[n16];
        for (int i = 0; i < n16; i++) v.Reward_Value[i] = r.ReadDouble();
        // Map_Img, the Skill_Cool_Reset flag and the two resistance Singles close the record, in
        // the same order as the writer.
        v.Map_Img = ReadString(r);
        v.Skill_Cool_Reset = r.ReadBoolean();
        v.Resistance_Rate = r.ReadSingle();
        v.Resistance_Damage = r.ReadSingle();
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional RaidStageInfo for each slot.
    /// </summary>
    private static void Write_Chart_RaidStageTable(BinaryWriter w, Chart.RaidStageTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_RaidStageInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one RaidStageInfo.
    /// </summary>
    private static Chart.RaidStageTable Read_Chart_RaidStageTable(BinaryReader r)
    {
        var v = new Chart.RaidStageTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.RaidStageInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_RaidStageInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// Start and end dates are arrays of strings, each element written through WriteString. The two
    /// arrays have separate lengths, so their counts can differ.
    /// </summary>
    private static void Write_Chart_RaidTimeInfo(BinaryWriter w, Chart.RaidTimeInfo v)
    {
        w.Write(v.RaidKnightInfo_Id);
        w.Write(v.Chapter_Info);
        WriteArrayLength(w, v.Raid_Start_Date);
        if (v.Raid_Start_Date != null) { for (int i = 0; i < v.Raid_Start_Date.Length; i++) WriteString(w, v.Raid_Start_Date[i]); }
        WriteArrayLength(w, v.Raid_End_Date);
        if (v.Raid_End_Date != null) { for (int i = 0; i < v.Raid_End_Date.Length; i++) WriteString(w, v.Raid_End_Date[i]); }
    }

    /// <summary>
    /// Reads the two Int32 fields, then the start-date strings, then the end-date strings, each
    /// array as its length followed by that many ReadString calls.
    /// </summary>
    private static Chart.RaidTimeInfo Read_Chart_RaidTimeInfo(BinaryReader r)
    {
        var v = new Chart.RaidTimeInfo();
        v.RaidKnightInfo_Id = r.ReadInt32();
        v.Chapter_Info = r.ReadInt32();
        int n2 = ReadArrayLength(r); v.Raid_Start_Date = n2 < 0 ? null : new System.String[n2];
        for (int i = 0; i < n2; i++) v.Raid_Start_Date[i] = ReadString(r);
        int n3 = ReadArrayLength(r); v.Raid_End_Date = n3 < 0 ? null : new System.String[n3];
        for (int i = 0; i < n3; i++) v.Raid_End_Date[i] = ReadString(r);
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional RaidTimeInfo for each slot.
    /// </summary>
    private static void Write_Chart_RaidTimeTable(BinaryWriter w, Chart.RaidTimeTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_RaidTimeInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one RaidTimeInfo.
    /// </summary>
    private static Chart.RaidTimeTable Read_Chart_RaidTimeTable(BinaryReader r)
    {
        var v = new Chart.RaidTimeTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.RaidTimeInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_RaidTimeInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// Reward_Id (Int32), Reward_Value (Double) and Reward_Percent (Single) are written as three
    /// arrays, each with its own length, between the header fields and the resource string.
    /// </summary>
    private static void Write_Chart_RandomBoxInfo(BinaryWriter w, Chart.RandomBoxInfo v)
    {
        w.Write(v.RandomBoxTable_Id);
        WriteString(w, v.RandomBox_Name);
        WriteString(w, v.RandomBox_Desc);
        w.Write(v.Grade);
        // Reward_Type is read back as Chart.GachaType, so the int written here must be a value of
        // that enum.
        w.Write((int)v.Reward_Type);
        WriteArrayLength(w, v.Reward_Id);
        if (v.Reward_Id != null) { for (int i = 0; i < v.Reward_Id.Length; i++) w.Write(v.Reward_Id[i]); }
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) { for (int i = 0; i < v.Reward_Value.Length; i++) w.Write(v.Reward_Value[i]); }
        WriteArrayLength(w, v.Reward_Percent);
        if (v.Reward_Percent != null) { for (int i = 0; i < v.Reward_Percent.Length; i++) w.Write(v.Reward_Percent[i]); }
        WriteString(w, v.RandomBox_Resource);
    }

    /// <summary>
    /// Reads the two strings and Grade before the enum and the three arrays. The element widths 4,
    /// 8 and 4 bytes must match the writer's loops.
    /// </summary>
    private static Chart.RandomBoxInfo Read_Chart_RandomBoxInfo(BinaryReader r)
    {
        var v = new Chart.RandomBoxInfo();
        v.RandomBoxTable_Id = r.ReadInt32();
        v.RandomBox_Name = ReadString(r);
        v.RandomBox_Desc = ReadString(r);
        v.Grade = r.ReadInt32();
        v.Reward_Type = (Chart.GachaType)r.ReadInt32();
        int n3 = ReadArrayLength(r); v.Reward_Id = n3 < 0 ? null : new System.Int32[n3];
        for (int i = 0; i < n3; i++) v.Reward_Id[i] = r.ReadInt32();
        int n4 = ReadArrayLength(r); v.Reward_Value = n4 < 0 ? null : new System.Double[n4];
        for (int i = 0; i < n4; i++) v.Reward_Value[i] = r.ReadDouble();
        int n5 = ReadArrayLength(r); v.Reward_Percent = n5 < 0 ? null : new System.Single[n5];
        for (int i = 0; i < n5; i++) v.Reward_Percent[i] = r.ReadSingle();
        v.RandomBox_Resource = ReadString(r);
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional RandomBoxInfo for each slot.
    /// </summary>
    private static void Write_Chart_RandomBoxTable(BinaryWriter w, Chart.RandomBoxTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_RandomBoxInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one RandomBoxInfo.
    /// </summary>
    private static Chart.RandomBoxTable Read_Chart_RandomBoxTable(BinaryReader r)
    {
        var v = new Chart.RandomBoxTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.RandomBoxInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_RandomBoxInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// Two Int32 header fields, then a Stat-enum array written as ints, then a Double array. Each
    /// array has its own length.
    /// </summary>
    private static void Write_Chart_RewardBuffInfo(BinaryWriter w, Chart.RewardBuffInfo v)
    {
        w.Write(v.RewardBufftable_Id);
        w.Write(v.RewardBuff_Exp);
        WriteArrayLength(w, v.RewardBuff_Type);
        if (v.RewardBuff_Type != null) { for (int i = 0; i < v.RewardBuff_Type.Length; i++) w.Write((int)v.RewardBuff_Type[i]); }
        WriteArrayLength(w, v.RewardBuff_Value);
        if (v.RewardBuff_Value != null) { for (int i = 0; i < v.RewardBuff_Value.Length; i++) w.Write(v.RewardBuff_Value[i]); }
    }

    /// <summary>
    /// Reads the header, then the buff types cast back to Chart.Stat, then the Double values. A
    /// negative length on either array gives null for that array only.
    /// </summary>
    private static Chart.RewardBuffInfo Read_Chart_RewardBuffInfo(BinaryReader r)
    {
        var v = new Chart.RewardBuffInfo();
        v.RewardBufftable_Id = r.ReadInt32();
        v.RewardBuff_Exp = r.ReadInt32();
        int n2 = ReadArrayLength(r); v.RewardBuff_Type = n2 < 0 ? null : new Chart.Stat[n2];
        for (int i = 0; i < n2; i++) v.RewardBuff_Type[i] = (Chart.Stat)r.ReadInt32();
        int n3 = ReadArrayLength(r); v.RewardBuff_Value = n3 < 0 ? null : new System.Double[n3];
        for (int i = 0; i < n3; i++) v.RewardBuff_Value[i] = r.ReadDouble();
        return v;
    }

    /// <summary>
    /// Row count, then a presence flag and optional RewardBuffInfo for each slot.
    /// </summary>
    private static void Write_Chart_RewardBuffTable(BinaryWriter w, Chart.RewardBuffTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i = 0; i < v.rows.Length; i++)
            {
                w.Write(v.rows[i] != null);
                if (v.rows[i] != null)
                    Write_Chart_RewardBuffInfo(w, v.rows[i]);
            }
        }
    }

    /// <summary>
    /// Negative count means null rows; each set flag is followed by one RewardBuffInfo.
    /// </summary>
    private static Chart.RewardBuffTable Read_Chart_RewardBuffTable(BinaryReader r)
    {
        var v = new Chart.RewardBuffTable();
        int c = ReadArrayLength(r);
        v.rows = c < 0 ? null : new Chart.RewardBuffInfo[c];
        for (int i = 0; i < c; i++)
        {
            bool has = r.ReadBoolean();
            v.rows[i] = has ? Read_Chart_RewardBuffInfo(r) : null;
        }
        return v;
    }
}
