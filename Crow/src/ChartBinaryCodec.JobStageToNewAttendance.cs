public static partial class ChartBinaryCodec
{
    /// <summary>
    /// Serializes one stage row field by field, in a fixed order that Read_Chart_JobStageInfo
    /// repeats exactly. No field names, tags or version go into the stream, so the byte layout is
    /// set only by the order of these calls. Adding, removing or reordering a line here without the
    /// same change on the read side shifts every later field, and with it every later row of the
    /// table.
    /// </summary>
    private static void Write_Chart_JobStageInfo(System.IO.BinaryWriter w, Chart.JobStageInfo v)
    {
        // Scalars go through the BinaryWriter overload chosen by the field's static type, so the
        // bytes written follow the declared type. The reader uses ReadInt32 for this slot, so a
        // type change here must be matched there.
        w.Write(v.Unlock_Stage_Slot);
        w.Write(v.Idx);
        // Strings go through the WriteString/ReadString pair rather than BinaryWriter's own string
        // overload, so that helper's format defines these bytes.
        WriteString(w, v.Map_Img);
        w.Write(v.Chapter_Info);
        WriteString(w, v.Main_Desc);
        WriteString(w, v.Sub_Desc);
        // Enums are stored as their int value. The reader casts the int back without checking that
        // it names a defined member, so renumbering StageType changes what existing data decodes
        // to.
        w.Write((int)v.Stage_Type);
        w.Write(v.Stage_Limit_time);
        w.Write(v.Enemy_Count);
        // Each array is a marker from WriteArrayLength followed by its elements. For a null array
        // the loop is skipped and only the marker is written. The reader turns any negative marker
        // into null, so a null array comes back as null only if its marker is negative.
        WriteArrayLength(w, v.Enemy_Id);
        // Elements are written back to back with no per-element prefix. For example, an int array
        // of three elements costs the marker plus 3 × 4 = 12 bytes.
        if (v.Enemy_Id != null) { for (int i_ = 0; i_ < v.Enemy_Id.Length; i_++) { w.Write(v.Enemy_Id[i_]); } }
        // The enemy arrays are written independently, each with its own length. Nothing here
        // checks that Enemy_Id, Enemy_Hp, Enemy_Damage and the others have equal lengths, so any
        // mismatch is written and read back unchanged.
        WriteArrayLength(w, v.Enemy_Hp);
        if (v.Enemy_Hp != null) { for (int i_ = 0; i_ < v.Enemy_Hp.Length; i_++) { w.Write(v.Enemy_Hp[i_]); } }
        WriteArrayLength(w, v.Enemy_Damage);
        if (v.Enemy_Damage != null) { for (int i_ = 0; i_ < v.Enemy_Damage.Length; i_++) { w.Write(v.Enemy_Damage[i_]); } }
        WriteArrayLength(w, v.Enemy_Group);
        if (v.Enemy_Group != null) { for (int i_ = 0; i_ < v.Enemy_Group.Length; i_++) { w.Write(v.Enemy_Group[i_]); } }
        WriteArrayLength(w, v.Enemy_Group_Location_X);
        if (v.Enemy_Group_Location_X != null) { for (int i_ = 0; i_ < v.Enemy_Group_Location_X.Length; i_++) { w.Write(v.Enemy_Group_Location_X[i_]); } }
        WriteArrayLength(w, v.Enemy_Group_Location_Y);
        if (v.Enemy_Group_Location_Y != null) { for (int i_ = 0; i_ < v.Enemy_Group_Location_Y.Length; i_++) { w.Write(v.Enemy_Group_Location_Y[i_]); } }
        WriteArrayLength(w, v.Enemy_Spawn_Time);
        if (v.Enemy_Spawn_Time != null) { for (int i_ = 0; i_ < v.Enemy_Spawn_Time.Length; i_++) { w.Write(v.Enemy_Spawn_Time[i_]); } }
        WriteArrayLength(w, v.Enemy_Respawn_Time);
        if (v.Enemy_Respawn_Time != null) { for (int i_ = 0; i_ < v.Enemy_Respawn_Time.Length; i_++) { w.Write(v.Enemy_Respawn_Time[i_]); } }
        WriteArrayLength(w, v.Reward_Enemy_Id);
        if (v.Reward_Enemy_Id != null) { for (int i_ = 0; i_ < v.Reward_Enemy_Id.Length; i_++) { w.Write(v.Reward_Enemy_Id[i_]); } }
        WriteArrayLength(w, v.Reward_Type);
        // Enum arrays are cast element by element to int, so each element costs four bytes. The
        // reader casts each one back to CostType.
        if (v.Reward_Type != null) { for (int i_ = 0; i_ < v.Reward_Type.Length; i_++) { w.Write((int)v.Reward_Type[i_]); } }
        WriteArrayLength(w, v.Reward_Percent);
        if (v.Reward_Percent != null) { for (int i_ = 0; i_ < v.Reward_Percent.Length; i_++) { w.Write(v.Reward_Percent[i_]); } }
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) { for (int i_ = 0; i_ < v.Reward_Value.Length; i_++) { w.Write(v.Reward_Value[i_]); } }
        // A lone scalar sits between arrays here. Its position matters as much as any array's, and
        // the reader reads it with ReadSingle at this same point.
        w.Write(v.Equipment_Drop_Percent);
        WriteArrayLength(w, v.Equipment_Id);
        if (v.Equipment_Id != null) { for (int i_ = 0; i_ < v.Equipment_Id.Length; i_++) { w.Write(v.Equipment_Id[i_]); } }
        WriteArrayLength(w, v.Equipment_Drop_Rate);
        if (v.Equipment_Drop_Rate != null) { for (int i_ = 0; i_ < v.Equipment_Drop_Rate.Length; i_++) { w.Write(v.Equipment_Drop_Rate[i_]); } }
        w.Write(v.Unlock_Battle_Score);
        WriteArrayLength(w, v.BattleCalculator_Step_Enemy_Count);
        if (v.BattleCalculator_Step_Enemy_Count != null) { for (int i_ = 0; i_ < v.BattleCalculator_Step_Enemy_Count.Length; i_++) { w.Write(v.BattleCalculator_Step_Enemy_Count[i_]); } }
        WriteArrayLength(w, v.BattleCalculator_Step_Time);
        if (v.BattleCalculator_Step_Time != null) { for (int i_ = 0; i_ < v.BattleCalculator_Step_Time.Length; i_++) { w.Write(v.BattleCalculator_Step_Time[i_]); } }
        WriteArrayLength(w, v.BattleCalculator_Reward_type);
        if (v.BattleCalculator_Reward_type != null) { for (int i_ = 0; i_ < v.BattleCalculator_Reward_type.Length; i_++) { w.Write((int)v.BattleCalculator_Reward_type[i_]); } }
        WriteArrayLength(w, v.BattleCalculator_Reward_Value);
        if (v.BattleCalculator_Reward_Value != null) { for (int i_ = 0; i_ < v.BattleCalculator_Reward_Value.Length; i_++) { w.Write(v.BattleCalculator_Reward_Value[i_]); } }
        WriteArrayLength(w, v.Offline_Reward_Type);
        if (v.Offline_Reward_Type != null) { for (int i_ = 0; i_ < v.Offline_Reward_Type.Length; i_++) { w.Write((int)v.Offline_Reward_Type[i_]); } }
        WriteArrayLength(w, v.Offline_Reward_Value);
        if (v.Offline_Reward_Value != null) { for (int i_ = 0; i_ < v.Offline_Reward_Value.Length; i_++) { w.Write(v.Offline_Reward_Value[i_]); } }
        WriteArrayLength(w, v.EventReward_Type);
        if (v.EventReward_Type != null) { for (int i_ = 0; i_ < v.EventReward_Type.Length; i_++) { w.Write((int)v.EventReward_Type[i_]); } }
        // Another scalar sits between two arrays. It is read with ReadSingle between
        // EventReward_Type and EventReward_Percent_Rate.
        w.Write(v.EventReward_Percent);
        WriteArrayLength(w, v.EventReward_Percent_Rate);
        if (v.EventReward_Percent_Rate != null) { for (int i_ = 0; i_ < v.EventReward_Percent_Rate.Length; i_++) { w.Write(v.EventReward_Percent_Rate[i_]); } }
        w.Write(v.Reward_Treasure_Count);
        WriteArrayLength(w, v.Reward_Treasure_Id);
        if (v.Reward_Treasure_Id != null) { for (int i_ = 0; i_ < v.Reward_Treasure_Id.Length; i_++) { w.Write(v.Reward_Treasure_Id[i_]); } }
        WriteArrayLength(w, v.Reward_Treasure_Percent);
        if (v.Reward_Treasure_Percent != null) { for (int i_ = 0; i_ < v.Reward_Treasure_Percent.Length; i_++) { w.Write(v.Reward_Treasure_Percent[i_]); } }
        w.Write(v.Defense_Hp);
        WriteArrayLength(w, v.Reward_Possesion_Type);
        if (v.Reward_Possesion_Type != null) { for (int i_ = 0; i_ < v.Reward_Possesion_Type.Length; i_++) { w.Write((int)v.Reward_Possesion_Type[i_]); } }
        WriteArrayLength(w, v.Reward_Possesion_Value);
        if (v.Reward_Possesion_Value != null) { for (int i_ = 0; i_ < v.Reward_Possesion_Value.Length; i_++) { w.Write(v.Reward_Possesion_Value[i_]); } }
        // These three scalars and PC_Location close the row. Any new field appended to this row's
        // format has to go after PC_Location on both sides.
        w.Write(v.Unlock_Stat_Slot);
        w.Write(v.Damage_Sum_Value);
        w.Write(v.Recommend_Battle_Score);
        WriteArrayLength(w, v.PC_Location);
        if (v.PC_Location != null) { for (int i_ = 0; i_ < v.PC_Location.Length; i_++) { w.Write(v.PC_Location[i_]); } }
    }
    /// <summary>
    /// Rebuilds a row by reading fields in the order Write_Chart_JobStageInfo wrote them. The
    /// stream carries nothing to resync on. A short stream makes BinaryReader throw
    /// EndOfStreamException, and a misaligned one silently yields wrong values for every field
    /// after the slip.
    /// </summary>
    private static Chart.JobStageInfo Read_Chart_JobStageInfo(System.IO.BinaryReader r)
    {
        var v = new Chart.JobStageInfo();
        v.Unlock_Stage_Slot = r.ReadInt32();
        v.Idx = r.ReadInt32();
        v.Map_Img = ReadString(r);
        v.Chapter_Info = r.ReadInt32();
        v.Main_Desc = ReadString(r);
        v.Sub_Desc = ReadString(r);
        // The int is cast straight to StageType. An undefined number gives an enum value with no
        // named member, not an error.
        v.Stage_Type = (Chart.StageType)r.ReadInt32();
        v.Stage_Limit_time = r.ReadInt32();
        v.Enemy_Count = r.ReadInt32();
        // The marker is kept in a local because it decides two things: whether the array is null,
        // and how many elements the loop consumes.
        int arrLen_Enemy_Id = ReadArrayLength(r);
        // A negative marker gives null and zero gives an empty array. Otherwise the allocation
        // size comes straight from the stream, before any element is read.
        v.Enemy_Id = arrLen_Enemy_Id < 0 ? null : new int[arrLen_Enemy_Id];
        // For a null array the bound is negative, so the body never runs and no element bytes are
        // consumed. This matches the writer, which emits none. Example: a marker of 3 runs
        // ReadInt32 three times and consumes 12 bytes.
        for (int i_ = 0; i_ < arrLen_Enemy_Id; i_++) { v.Enemy_Id[i_] = r.ReadInt32(); }
        int arrLen_Enemy_Hp = ReadArrayLength(r);
        // ReadDouble matches the double elements the writer emitted. A narrower read call would
        // consume too few bytes and misalign everything after it.
        v.Enemy_Hp = arrLen_Enemy_Hp < 0 ? null : new double[arrLen_Enemy_Hp];
        for (int i_ = 0; i_ < arrLen_Enemy_Hp; i_++) { v.Enemy_Hp[i_] = r.ReadDouble(); }
        int arrLen_Enemy_Damage = ReadArrayLength(r);
        v.Enemy_Damage = arrLen_Enemy_Damage < 0 ? null : new double[arrLen_Enemy_Damage];
        for (int i_ = 0; i_ < arrLen_Enemy_Damage; i_++) { v.Enemy_Damage[i_] = r.ReadDouble(); }
        int arrLen_Enemy_Group = ReadArrayLength(r);
        v.Enemy_Group = arrLen_Enemy_Group < 0 ? null : new int[arrLen_Enemy_Group];
        for (int i_ = 0; i_ < arrLen_Enemy_Group; i_++) { v.Enemy_Group[i_] = r.ReadInt32(); }
        int arrLen_Enemy_Group_Location_X = ReadArrayLength(r);
        v.Enemy_Group_Location_X = arrLen_Enemy_Group_Location_X < 0 ? null : new float[arrLen_Enemy_Group_Location_X];
        for (int i_ = 0; i_ < arrLen_Enemy_Group_Location_X; i_++) { v.Enemy_Group_Location_X[i_] = r.ReadSingle(); }
        int arrLen_Enemy_Group_Location_Y = ReadArrayLength(r);
        v.Enemy_Group_Location_Y = arrLen_Enemy_Group_Location_Y < 0 ? null : new float[arrLen_Enemy_Group_Location_Y];
        for (int i_ = 0; i_ < arrLen_Enemy_Group_Location_Y; i_++) { v.Enemy_Group_Location_Y[i_] = r.ReadSingle(); }
        int arrLen_Enemy_Spawn_Time = ReadArrayLength(r);
        v.Enemy_Spawn_Time = arrLen_Enemy_Spawn_Time < 0 ? null : new int[arrLen_Enemy_Spawn_Time];
        for (int i_ = 0; i_ < arrLen_Enemy_Spawn_Time; i_++) { v.Enemy_Spawn_Time[i_] = r.ReadInt32(); }
        int arrLen_Enemy_Respawn_Time = ReadArrayLength(r);
        v.Enemy_Respawn_Time = arrLen_Enemy_Respawn_Time < 0 ? null : new int[arrLen_Enemy_Respawn_Time];
        for (int i_ = 0; i_ < arrLen_Enemy_Respawn_Time; i_++) { v.Enemy_Respawn_Time[i_] = r.ReadInt32(); }
        int arrLen_Reward_Enemy_Id = ReadArrayLength(r);
        v.Reward_Enemy_Id = arrLen_Reward_Enemy_Id < 0 ? null : new int[arrLen_Reward_Enemy_Id];
        for (int i_ = 0; i_ < arrLen_Reward_Enemy_Id; i_++) { v.Reward_Enemy_Id[i_] = r.ReadInt32(); }
        int arrLen_Reward_Type = ReadArrayLength(r);
        // Each element is read as an int and cast to CostType, undoing the (int) cast on the write
        // side.
        v.Reward_Type = arrLen_Reward_Type < 0 ? null : new Chart.CostType[arrLen_Reward_Type];
        for (int i_ = 0; i_ < arrLen_Reward_Type; i_++) { v.Reward_Type[i_] = (Chart.CostType)r.ReadInt32(); }
        int arrLen_Reward_Percent = ReadArrayLength(r);
        v.Reward_Percent = arrLen_Reward_Percent < 0 ? null : new float[arrLen_Reward_Percent];
        for (int i_ = 0; i_ < arrLen_Reward_Percent; i_++) { v.Reward_Percent[i_] = r.ReadSingle(); }
        int arrLen_Reward_Value = ReadArrayLength(r);
        v.Reward_Value = arrLen_Reward_Value < 0 ? null : new double[arrLen_Reward_Value];
        for (int i_ = 0; i_ < arrLen_Reward_Value; i_++) { v.Reward_Value[i_] = r.ReadDouble(); }
        // This scalar is read between the reward and equipment arrays, where the writer placed it.
        v.Equipment_Drop_Percent = r.ReadSingle();
        int arrLen_Equipment_Id = ReadArrayLength(r);
        v.Equipment_Id = arrLen_Equipment_Id < 0 ? null : new int[arrLen_Equipment_Id];
        for (int i_ = 0; i_ < arrLen_Equipment_Id; i_++) { v.Equipment_Id[i_] = r.ReadInt32(); }
        int arrLen_Equipment_Drop_Rate = ReadArrayLength(r);
        v.Equipment_Drop_Rate = arrLen_Equipment_Drop_Rate < 0 ? null : new float[arrLen_Equipment_Drop_Rate];
        for (int i_ = 0; i_ < arrLen_Equipment_Drop_Rate; i_++) { v.Equipment_Drop_Rate[i_] = r.ReadSingle(); }
        v.Unlock_Battle_Score = r.ReadDouble();
        int arrLen_BattleCalculator_Step_Enemy_Count = ReadArrayLength(r);
        v.BattleCalculator_Step_Enemy_Count = arrLen_BattleCalculator_Step_Enemy_Count < 0 ? null : new int[arrLen_BattleCalculator_Step_Enemy_Count];
        for (int i_ = 0; i_ < arrLen_BattleCalculator_Step_Enemy_Count; i_++) { v.BattleCalculator_Step_Enemy_Count[i_] = r.ReadInt32(); }
        int arrLen_BattleCalculator_Step_Time = ReadArrayLength(r);
        v.BattleCalculator_Step_Time = arrLen_BattleCalculator_Step_Time < 0 ? null : new int[arrLen_BattleCalculator_Step_Time];
        for (int i_ = 0; i_ < arrLen_BattleCalculator_Step_Time; i_++) { v.BattleCalculator_Step_Time[i_] = r.ReadInt32(); }
        int arrLen_BattleCalculator_Reward_type = ReadArrayLength(r);
        v.BattleCalculator_Reward_type = arrLen_BattleCalculator_Reward_type < 0 ? null : new Chart.CostType[arrLen_BattleCalculator_Reward_type];
        for (int i_ = 0; i_ < arrLen_BattleCalculator_Reward_type; i_++) { v.BattleCalculator_Reward_type[i_] = (Chart.CostType)r.ReadInt32(); }
        int arrLen_BattleCalculator_Reward_Value = ReadArrayLength(r);
        v.BattleCalculator_Reward_Value = arrLen_BattleCalculator_Reward_Value < 0 ? null : new double[arrLen_BattleCalculator_Reward_Value];
        for (int i_ = 0; i_ < arrLen_BattleCalculator_Reward_Value; i_++) { v.BattleCalculator_Reward_Value[i_] = r.ReadDouble(); }
        int arrLen_Offline_Reward_Type = ReadArrayLength(r);
        v.Offline_Reward_Type = arrLen_Offline_Reward_Type < 0 ? null : new Chart.CostType[arrLen_Offline_Reward_Type];
        for (int i_ = 0; i_ < arrLen_Offline_Reward_Type; i_++) { v.Offline_Reward_Type[i_] = (Chart.CostType)r.ReadInt32(); }
        int arrLen_Offline_Reward_Value = ReadArrayLength(r);
        v.Offline_Reward_Value = arrLen_Offline_Reward_Value < 0 ? null : new double[arrLen_Offline_Reward_Value];
        for (int i_ = 0; i_ < arrLen_Offline_Reward_Value; i_++) { v.Offline_Reward_Value[i_] = r.ReadDouble(); }
        int arrLen_EventReward_Type = ReadArrayLength(r);
        v.EventReward_Type = arrLen_EventReward_Type < 0 ? null : new Chart.CostType[arrLen_EventReward_Type];
        for (int i_ = 0; i_ < arrLen_EventReward_Type; i_++) { v.EventReward_Type[i_] = (Chart.CostType)r.ReadInt32(); }
        v.EventReward_Percent = r.ReadSingle();
        int arrLen_EventReward_Percent_Rate = ReadArrayLength(r);
        v.EventReward_Percent_Rate = arrLen_EventReward_Percent_Rate < 0 ? null : new float[arrLen_EventReward_Percent_Rate];
        for (int i_ = 0; i_ < arrLen_EventReward_Percent_Rate; i_++) { v.EventReward_Percent_Rate[i_] = r.ReadSingle(); }
        v.Reward_Treasure_Count = r.ReadInt32();
        int arrLen_Reward_Treasure_Id = ReadArrayLength(r);
        v.Reward_Treasure_Id = arrLen_Reward_Treasure_Id < 0 ? null : new int[arrLen_Reward_Treasure_Id];
        for (int i_ = 0; i_ < arrLen_Reward_Treasure_Id; i_++) { v.Reward_Treasure_Id[i_] = r.ReadInt32(); }
        int arrLen_Reward_Treasure_Percent = ReadArrayLength(r);
        v.Reward_Treasure_Percent = arrLen_Reward_Treasure_Percent < 0 ? null : new float[arrLen_Reward_Treasure_Percent];
        for (int i_ = 0; i_ < arrLen_Reward_Treasure_Percent; i_++) { v.Reward_Treasure_Percent[i_] = r.ReadSingle(); }
        v.Defense_Hp = r.ReadDouble();
        int arrLen_Reward_Possesion_Type = ReadArrayLength(r);
        // These elements decode as Stat, not as CostType like the other reward-type arrays. On the
        // wire both are plain ints, so only this cast gives them their meaning.
        v.Reward_Possesion_Type = arrLen_Reward_Possesion_Type < 0 ? null : new Chart.Stat[arrLen_Reward_Possesion_Type];
        for (int i_ = 0; i_ < arrLen_Reward_Possesion_Type; i_++) { v.Reward_Possesion_Type[i_] = (Chart.Stat)r.ReadInt32(); }
        int arrLen_Reward_Possesion_Value = ReadArrayLength(r);
        v.Reward_Possesion_Value = arrLen_Reward_Possesion_Value < 0 ? null : new double[arrLen_Reward_Possesion_Value];
        for (int i_ = 0; i_ < arrLen_Reward_Possesion_Value; i_++) { v.Reward_Possesion_Value[i_] = r.ReadDouble(); }
        v.Unlock_Stat_Slot = r.ReadInt32();
        v.Damage_Sum_Value = r.ReadDouble();
        v.Recommend_Battle_Score = r.ReadDouble();
        // This is the row's last field. After it the reader sits at whatever the caller reads
        // next, which in Read_Chart_JobStageTable is the next row's presence flag.
        int arrLen_PC_Location = ReadArrayLength(r);
        v.PC_Location = arrLen_PC_Location < 0 ? null : new float[arrLen_PC_Location];
        for (int i_ = 0; i_ < arrLen_PC_Location; i_++) { v.PC_Location[i_] = r.ReadSingle(); }
        return v;
    }
    /// <summary>
    /// Writes a whole table as a row marker, then each row preceded by a presence flag, so null
    /// entries survive the round trip. Example: rows = [a, null, b] becomes the marker for 3, true,
    /// a's fields, false, true, b's fields.
    /// </summary>
    private static void Write_Chart_JobStageTable(System.IO.BinaryWriter w, Chart.JobStageTable v)
    {
        // A null rows array writes only the marker, and the block below is skipped.
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i_ = 0; i_ < v.rows.Length; i_++)
            {
                // BinaryWriter writes a bool as one byte. The reader checks this byte before
                // deciding whether row bytes follow.
                w.Write(v.rows[i_] != null);
                if (v.rows[i_] != null) { Write_Chart_JobStageInfo(w, v.rows[i_]); }
            }
        }
    }
    /// <summary>
    /// Mirrors Write_Chart_JobStageTable: reads the marker, then for each slot a presence flag and,
    /// only when the flag is true, a full row.
    /// </summary>
    private static Chart.JobStageTable Read_Chart_JobStageTable(System.IO.BinaryReader r)
    {
        var v = new Chart.JobStageTable();
        int arrLen_rows = ReadArrayLength(r);
        // A negative marker leaves rows null and the loop does nothing, so the table comes back
        // with no rows array.
        v.rows = arrLen_rows < 0 ? null : new Chart.JobStageInfo[arrLen_rows];
        for (int i_ = 0; i_ < arrLen_rows; i_++)
        {
            // The flag must be read before the row, because false means no row bytes follow.
            // Without this read, every row would start one byte early.
            bool p_ = r.ReadBoolean();
            // A false flag stores null in the slot, keeping the index positions the writer had.
            v.rows[i_] = p_ ? Read_Chart_JobStageInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// Uses the same fixed-order scheme for a parts row: scalars, enums as ints, length-prefixed
    /// arrays, and two strings at the end. Read_Chart_KnightPartsInfo must read the identical
    /// sequence.
    /// </summary>
    private static void Write_Chart_KnightPartsInfo(System.IO.BinaryWriter w, Chart.KnightPartsInfo v)
    {
        w.Write(v.KnightPartsTable_Id);
        // KnightPartsType, Stat and CalculateType values all take this same four-byte int form.
        // Only the casts on the read side tell them apart.
        w.Write((int)v.Parts_Type);
        w.Write(v.Parts_Grade);
        w.Write(v.Parts_Percent);
        w.Write(v.Max_Level);
        w.Write(v.Level_Up_Price);
        w.Write(v.Level_Up_Price_Rate);
        w.Write((int)v.Equip_Skill);
        w.Write(v.Equip_Skill_Value);
        w.Write((int)v.Equip_Skill_Rate_Type);
        w.Write(v.Equip_Skill_Rate_Value);
        w.Write((int)v.Bonus_Skill);
        // Bonus_Skill_Percent and Bonus_Skill_Value are separate arrays with separate lengths, and
        // nothing here ties the two together.
        WriteArrayLength(w, v.Bonus_Skill_Percent);
        if (v.Bonus_Skill_Percent != null) { for (int i_ = 0; i_ < v.Bonus_Skill_Percent.Length; i_++) { w.Write(v.Bonus_Skill_Percent[i_]); } }
        WriteArrayLength(w, v.Bonus_Skill_Value);
        if (v.Bonus_Skill_Value != null) { for (int i_ = 0; i_ < v.Bonus_Skill_Value.Length; i_++) { w.Write(v.Bonus_Skill_Value[i_]); } }
        w.Write(v.Set_Group_Id);
        w.Write((int)v.Special_Skill);
        w.Write(v.Special_Skill_Value);
        // Set_Skill is an array of Stat written as ints. Set_Skill_Value, which follows, has its
        // own length that is not checked against it.
        WriteArrayLength(w, v.Set_Skill);
        if (v.Set_Skill != null) { for (int i_ = 0; i_ < v.Set_Skill.Length; i_++) { w.Write((int)v.Set_Skill[i_]); } }
        WriteArrayLength(w, v.Set_Skill_Value);
        if (v.Set_Skill_Value != null) { for (int i_ = 0; i_ < v.Set_Skill_Value.Length; i_++) { w.Write(v.Set_Skill_Value[i_]); } }
        WriteArrayLength(w, v.KnightPartsPoten_Slot_Percent);
        if (v.KnightPartsPoten_Slot_Percent != null) { for (int i_ = 0; i_ < v.KnightPartsPoten_Slot_Percent.Length; i_++) { w.Write(v.KnightPartsPoten_Slot_Percent[i_]); } }
        // Both strings come after all numeric fields and must be read back in this same order.
        WriteString(w, v.KnightParts_Desc);
        WriteString(w, v.KnightParts_Resource);
    }
    /// <summary>
    /// Reads a parts row in the exact order of Write_Chart_KnightPartsInfo and returns it.
    /// </summary>
    private static Chart.KnightPartsInfo Read_Chart_KnightPartsInfo(System.IO.BinaryReader r)
    {
        var v = new Chart.KnightPartsInfo();
        v.KnightPartsTable_Id = r.ReadInt32();
        v.Parts_Type = (Chart.KnightPartsType)r.ReadInt32();
        v.Parts_Grade = r.ReadInt32();
        v.Parts_Percent = r.ReadSingle();
        v.Max_Level = r.ReadInt32();
        v.Level_Up_Price = r.ReadDouble();
        v.Level_Up_Price_Rate = r.ReadSingle();
        // Equip_Skill, Bonus_Skill and Special_Skill decode as Stat, while Equip_Skill_Rate_Type
        // between them decodes as CalculateType. Reordering these lines would silently swap
        // meanings rather than throw.
        v.Equip_Skill = (Chart.Stat)r.ReadInt32();
        v.Equip_Skill_Value = r.ReadDouble();
        v.Equip_Skill_Rate_Type = (Chart.CalculateType)r.ReadInt32();
        v.Equip_Skill_Rate_Value = r.ReadSingle();
        v.Bonus_Skill = (Chart.Stat)r.ReadInt32();
        int arrLen_Bonus_Skill_Percent = ReadArrayLength(r);
        v.Bonus_Skill_Percent = arrLen_Bonus_Skill_Percent < 0 ? null : new float[arrLen_Bonus_Skill_Percent];
        for (int i_ = 0; i_ < arrLen_Bonus_Skill_Percent; i_++) { v.Bonus_Skill_Percent[i_] = r.ReadSingle(); }
        int arrLen_Bonus_Skill_Value = ReadArrayLength(r);
        v.Bonus_Skill_Value = arrLen_Bonus_Skill_Value < 0 ? null : new float[arrLen_Bonus_Skill_Value];
        for (int i_ = 0; i_ < arrLen_Bonus_Skill_Value; i_++) { v.Bonus_Skill_Value[i_] = r.ReadSingle(); }
        v.Set_Group_Id = r.ReadInt32();
        v.Special_Skill = (Chart.Stat)r.ReadInt32();
        v.Special_Skill_Value = r.ReadSingle();
        int arrLen_Set_Skill = ReadArrayLength(r);
        v.Set_Skill = arrLen_Set_Skill < 0 ? null : new Chart.Stat[arrLen_Set_Skill];
        for (int i_ = 0; i_ < arrLen_Set_Skill; i_++) { v.Set_Skill[i_] = (Chart.Stat)r.ReadInt32(); }
        int arrLen_Set_Skill_Value = ReadArrayLength(r);
        v.Set_Skill_Value = arrLen_Set_Skill_Value < 0 ? null : new float[arrLen_Set_Skill_Value];
        for (int i_ = 0; i_ < arrLen_Set_Skill_Value; i_++) { v.Set_Skill_Value[i_] = r.ReadSingle(); }
        int arrLen_KnightPartsPoten_Slot_Percent = ReadArrayLength(r);
        v.KnightPartsPoten_Slot_Percent = arrLen_KnightPartsPoten_Slot_Percent < 0 ? null : new float[arrLen_KnightPartsPoten_Slot_Percent];
        for (int i_ = 0; i_ < arrLen_KnightPartsPoten_Slot_Percent; i_++) { v.KnightPartsPoten_Slot_Percent[i_] = r.ReadSingle(); }
        v.KnightParts_Desc = ReadString(r);
        v.KnightParts_Resource = ReadString(r);
        return v;
    }
    /// <summary>
    /// Writes a potential row: an id and two enums, a float, then Possesion_Value, Data_Round and
    /// Possesion_Value_Percent, in that order.
    /// </summary>
    private static void Write_Chart_KnightPartsPotenInfo(System.IO.BinaryWriter w, Chart.KnightPartsPotenInfo v)
    {
        w.Write(v.KnightPartsPotenTable_Id);
        w.Write((int)v.Parts_Type);
        // PossesionList is written as an int and read back as Stat.
        w.Write((int)v.PossesionList);
        w.Write(v.Possesion_Percent);
        WriteArrayLength(w, v.Possesion_Value);
        if (v.Possesion_Value != null) { for (int i_ = 0; i_ < v.Possesion_Value.Length; i_++) { w.Write(v.Possesion_Value[i_]); } }
        // Data_Round sits between the two arrays, and the reader takes it with ReadInt32 at this
        // spot.
        w.Write(v.Data_Round);
        WriteArrayLength(w, v.Possesion_Value_Percent);
        if (v.Possesion_Value_Percent != null) { for (int i_ = 0; i_ < v.Possesion_Value_Percent.Length; i_++) { w.Write(v.Possesion_Value_Percent[i_]); } }
    }
    /// <summary>
    /// Reverses Write_Chart_KnightPartsPotenInfo field for field.
    /// </summary>
    private static Chart.KnightPartsPotenInfo Read_Chart_KnightPartsPotenInfo(System.IO.BinaryReader r)
    {
        var v = new Chart.KnightPartsPotenInfo();
        v.KnightPartsPotenTable_Id = r.ReadInt32();
        v.Parts_Type = (Chart.KnightPartsType)r.ReadInt32();
        v.PossesionList = (Chart.Stat)r.ReadInt32();
        v.Possesion_Percent = r.ReadSingle();
        int arrLen_Possesion_Value = ReadArrayLength(r);
        // Possesion_Value holds 8-byte doubles, while Possesion_Value_Percent below holds 4-byte
        // floats. Each read call must match the element type the writer used for that array.
        v.Possesion_Value = arrLen_Possesion_Value < 0 ? null : new double[arrLen_Possesion_Value];
        for (int i_ = 0; i_ < arrLen_Possesion_Value; i_++) { v.Possesion_Value[i_] = r.ReadDouble(); }
        v.Data_Round = r.ReadInt32();
        int arrLen_Possesion_Value_Percent = ReadArrayLength(r);
        v.Possesion_Value_Percent = arrLen_Possesion_Value_Percent < 0 ? null : new float[arrLen_Possesion_Value_Percent];
        for (int i_ = 0; i_ < arrLen_Possesion_Value_Percent; i_++) { v.Possesion_Value_Percent[i_] = r.ReadSingle(); }
        return v;
    }
    /// <summary>
    /// Uses the same table layout as the other table writers: a marker, then for each row a
    /// presence byte and, when present, the row body.
    /// </summary>
    private static void Write_Chart_KnightPartsPotenTable(System.IO.BinaryWriter w, Chart.KnightPartsPotenTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i_ = 0; i_ < v.rows.Length; i_++)
            {
                w.Write(v.rows[i_] != null);
                if (v.rows[i_] != null) { Write_Chart_KnightPartsPotenInfo(w, v.rows[i_]); }
            }
        }
    }
    /// <summary>
    /// Reads that layout back, leaving null wherever the flag is false.
    /// </summary>
    private static Chart.KnightPartsPotenTable Read_Chart_KnightPartsPotenTable(System.IO.BinaryReader r)
    {
        var v = new Chart.KnightPartsPotenTable();
        int arrLen_rows = ReadArrayLength(r);
        v.rows = arrLen_rows < 0 ? null : new Chart.KnightPartsPotenInfo[arrLen_rows];
        for (int i_ = 0; i_ < arrLen_rows; i_++)
        {
            bool p_ = r.ReadBoolean();
            v.rows[i_] = p_ ? Read_Chart_KnightPartsPotenInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// Table writer for parts rows, with the same presence-flag layout.
    /// </summary>
    private static void Write_Chart_KnightPartsTable(System.IO.BinaryWriter w, Chart.KnightPartsTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i_ = 0; i_ < v.rows.Length; i_++)
            {
                w.Write(v.rows[i_] != null);
                if (v.rows[i_] != null) { Write_Chart_KnightPartsInfo(w, v.rows[i_]); }
            }
        }
    }
    /// <summary>
    /// Reads parts rows back. Each true flag calls Read_Chart_KnightPartsInfo and each false flag
    /// leaves the slot null.
    /// </summary>
    private static Chart.KnightPartsTable Read_Chart_KnightPartsTable(System.IO.BinaryReader r)
    {
        var v = new Chart.KnightPartsTable();
        int arrLen_rows = ReadArrayLength(r);
        v.rows = arrLen_rows < 0 ? null : new Chart.KnightPartsInfo[arrLen_rows];
        for (int i_ = 0; i_ < arrLen_rows; i_++)
        {
            bool p_ = r.ReadBoolean();
            v.rows[i_] = p_ ? Read_Chart_KnightPartsInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// A level row holds an id, Exp, then reward types and reward values as two independent arrays.
    /// </summary>
    private static void Write_Chart_LevelInfo(System.IO.BinaryWriter w, Chart.LevelInfo v)
    {
        w.Write(v.LevelTable_Id);
        w.Write(v.Exp);
        WriteArrayLength(w, v.Reward_Type);
        if (v.Reward_Type != null) { for (int i_ = 0; i_ < v.Reward_Type.Length; i_++) { w.Write((int)v.Reward_Type[i_]); } }
        WriteArrayLength(w, v.Reward_Value);
        if (v.Reward_Value != null) { for (int i_ = 0; i_ < v.Reward_Value.Length; i_++) { w.Write(v.Reward_Value[i_]); } }
    }
    /// <summary>
    /// Reads a level row back in the writer's order, including Exp as a double.
    /// </summary>
    private static Chart.LevelInfo Read_Chart_LevelInfo(System.IO.BinaryReader r)
    {
        var v = new Chart.LevelInfo();
        v.LevelTable_Id = r.ReadInt32();
        v.Exp = r.ReadDouble();
        int arrLen_Reward_Type = ReadArrayLength(r);
        v.Reward_Type = arrLen_Reward_Type < 0 ? null : new Chart.CostType[arrLen_Reward_Type];
        for (int i_ = 0; i_ < arrLen_Reward_Type; i_++) { v.Reward_Type[i_] = (Chart.CostType)r.ReadInt32(); }
        int arrLen_Reward_Value = ReadArrayLength(r);
        v.Reward_Value = arrLen_Reward_Value < 0 ? null : new double[arrLen_Reward_Value];
        for (int i_ = 0; i_ < arrLen_Reward_Value; i_++) { v.Reward_Value[i_] = r.ReadDouble(); }
        return v;
    }
    /// <summary>
    /// Table writer for level rows, with the same marker and presence flags.
    /// </summary>
    private static void Write_Chart_LevelTable(System.IO.BinaryWriter w, Chart.LevelTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i_ = 0; i_ < v.rows.Length; i_++)
            {
                w.Write(v.rows[i_] != null);
                if (v.rows[i_] != null) { Write_Chart_LevelInfo(w, v.rows[i_]); }
            }
        }
    }
    /// <summary>
    /// Reads level rows back, and a negative marker yields a null rows array.
    /// </summary>
    private static Chart.LevelTable Read_Chart_LevelTable(System.IO.BinaryReader r)
    {
        var v = new Chart.LevelTable();
        int arrLen_rows = ReadArrayLength(r);
        v.rows = arrLen_rows < 0 ? null : new Chart.LevelInfo[arrLen_rows];
        for (int i_ = 0; i_ < arrLen_rows; i_++)
        {
            bool p_ = r.ReadBoolean();
            v.rows[i_] = p_ ? Read_Chart_LevelInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// A mission row holds only scalars and one string, so Mission_Desc is the only part whose
    /// encoded length varies.
    /// </summary>
    private static void Write_Chart_MissionInfo(System.IO.BinaryWriter w, Chart.MissionInfo v)
    {
        w.Write(v.MissionTable_Id);
        w.Write((int)v.Category);
        WriteString(w, v.Mission_Desc);
        w.Write((int)v.Mission_Type);
        w.Write(v.Mission_Id);
        w.Write(v.Mission_Value);
        // Count_Check is read with ReadBoolean, so it occupies one byte at this position.
        w.Write(v.Count_Check);
        w.Write((int)v.Reward_Type);
        w.Write(v.Reward_Value);
        w.Write((int)v.Reward_Ads_Type);
        w.Write(v.Reward_Ads_Value);
        w.Write(v.Sort_Index);
    }
    /// <summary>
    /// Reads mission fields in the writer's order. Reward_Type and Reward_Ads_Type are both
    /// CostType, read from ints separated by a double.
    /// </summary>
    private static Chart.MissionInfo Read_Chart_MissionInfo(System.IO.BinaryReader r)
    {
        var v = new Chart.MissionInfo();
        v.MissionTable_Id = r.ReadInt32();
        v.Category = (Chart.MissionCategory)r.ReadInt32();
        v.Mission_Desc = ReadString(r);
        v.Mission_Type = (Chart.MissionType)r.ReadInt32();
        v.Mission_Id = r.ReadInt32();
        v.Mission_Value = r.ReadDouble();
        v.Count_Check = r.ReadBoolean();
        v.Reward_Type = (Chart.CostType)r.ReadInt32();
        v.Reward_Value = r.ReadDouble();
        v.Reward_Ads_Type = (Chart.CostType)r.ReadInt32();
        v.Reward_Ads_Value = r.ReadDouble();
        v.Sort_Index = r.ReadInt32();
        return v;
    }
    /// <summary>
    /// Table writer for mission rows, with the same marker and presence flags.
    /// </summary>
    private static void Write_Chart_MissionTable(System.IO.BinaryWriter w, Chart.MissionTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i_ = 0; i_ < v.rows.Length; i_++)
            {
                w.Write(v.rows[i_] != null);
                if (v.rows[i_] != null) { Write_Chart_MissionInfo(w, v.rows[i_]); }
            }
        }
    }
    /// <summary>
    /// Reads mission rows back, and a false flag leaves that slot null.
    /// </summary>
    private static Chart.MissionTable Read_Chart_MissionTable(System.IO.BinaryReader r)
    {
        var v = new Chart.MissionTable();
        int arrLen_rows = ReadArrayLength(r);
        v.rows = arrLen_rows < 0 ? null : new Chart.MissionInfo[arrLen_rows];
        for (int i_ = 0; i_ < arrLen_rows; i_++)
        {
            bool p_ = r.ReadBoolean();
            v.rows[i_] = p_ ? Read_Chart_MissionInfo(r) : null;
        }
        return v;
    }
    /// <summary>
    /// An attendance row has fixed-width fields only, with no arrays or strings, so its encoded
    /// length never depends on its contents.
    /// </summary>
    private static void Write_Chart_NewAttendanceInfo(System.IO.BinaryWriter w, Chart.NewAttendanceInfo v)
    {
        w.Write(v.AttendanceTable_Id);
        w.Write(v.date);
        w.Write((int)v.Reward_Type);
        w.Write(v.Reward_Value);
        w.Write((int)v.Reward_Bonus_Type);
        w.Write(v.Reward_Bonus_Value);
    }
    /// <summary>
    /// Reads the attendance fields in order. Both reward type fields decode as
    /// NewAttendanceRewardType.
    /// </summary>
    private static Chart.NewAttendanceInfo Read_Chart_NewAttendanceInfo(System.IO.BinaryReader r)
    {
        var v = new Chart.NewAttendanceInfo();
        v.AttendanceTable_Id = r.ReadInt32();
        v.date = r.ReadInt32();
        v.Reward_Type = (Chart.NewAttendanceRewardType)r.ReadInt32();
        v.Reward_Value = r.ReadDouble();
        v.Reward_Bonus_Type = (Chart.NewAttendanceRewardType)r.ReadInt32();
        v.Reward_Bonus_Value = r.ReadDouble();
        return v;
    }
    /// <summary>
    /// Table writer for attendance rows, with the same marker and presence flags.
    /// </summary>
    private static void Write_Chart_NewAttendanceTable(System.IO.BinaryWriter w, Chart.NewAttendanceTable v)
    {
        WriteArrayLength(w, v.rows);
        if (v.rows != null)
        {
            for (int i_ = 0; i_ < v.rows.Length; i_++)
            {
                w.Write(v.rows[i_] != null);
                if (v.rows[i_] != null) { Write_Chart_NewAttendanceInfo(w, v.rows[i_]); }
            }
        }
    }
    /// <summary>
    /// Reads attendance rows back. The flag before each row decides between a full
    /// Read_Chart_NewAttendanceInfo call and null.
    /// </summary>
    private static Chart.NewAttendanceTable Read_Chart_NewAttendanceTable(System.IO.BinaryReader r)
    {
        var v = new Chart.NewAttendanceTable();
        int arrLen_rows = ReadArrayLength(r);
        v.rows = arrLen_rows < 0 ? null : new Chart.NewAttendanceInfo[arrLen_rows];
        for (int i_ = 0; i_ < arrLen_rows; i_++)
        {
            bool p_ = r.ReadBoolean();
            v.rows[i_] = p_ ? Read_Chart_NewAttendanceInfo(r) : null;
        }
        return v;
    }
}
